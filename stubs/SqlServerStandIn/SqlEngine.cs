// Stand-in for SQL Server on this machine: runs T-SQL batches on an in-memory SQLite database
// (schemas dbo and sys attached), translating only what this project's queries send and SQLite lacks.
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class SqlEngine
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    private static readonly Regex Top = new(@"\bSELECT\s+TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))", RegexOptions.IgnoreCase);
    private static readonly Regex UnicodeLiteral = new(@"(?<![\w'])N'", RegexOptions.IgnoreCase);
    private static readonly Regex DateAddUnit = new(@"\bDATEADD\s*\(\s*([A-Za-z_]+)\s*,", RegexOptions.IgnoreCase);
    private static readonly Regex SetOption = new(@"^SET\s+(\w+)\s*(\S*)", RegexOptions.IgnoreCase);

    /// <summary>
    /// The database lives in memory and is rebuilt from seed.sql for each engine, so nothing
    /// persists as it would in SQL Server.
    /// </summary>
    private readonly SqliteConnection _db = new("Data Source=:memory:");
    private readonly object _gate = new();

    public SqlEngine()
    {
        _db.Open();
        Run("ATTACH DATABASE ':memory:' AS dbo; ATTACH DATABASE ':memory:' AS sys;");
        RegisterFunctions();
        using (Stream seed = typeof(SqlEngine).Assembly.GetManifestResourceStream("seed.sql")!)
        using (var reader = new StreamReader(seed))
            Run(reader.ReadToEnd());
        new CatalogBuilder(_db).Fill();
    }

    private void Run(string sql)
    {
        using var cmd = new SqliteCommand(sql, _db);
        cmd.ExecuteNonQuery();
    }

    private void RegisterFunctions()
    {
        // Fixed answers for a few property names and null for the rest, rather than the running
        // server's own version and edition.
        _db.CreateFunction("SERVERPROPERTY", (string name) => name.ToUpperInvariant() switch
        {
            "PRODUCTVERSION" => "16.0.4135.4",
            "PRODUCTMAJORVERSION" => "16",
            "ENGINEEDITION" => "3",
            "EDITION" => "Developer Edition (64-bit)",
            "SERVERNAME" or "MACHINENAME" => "StandIn",
            _ => (string?)null,
        });
        // All four functions return UTC to whole seconds, whereas in SQL Server GETDATE and
        // SYSDATETIME give local time and SYSDATETIME sub-second precision.
        string Now() => DateTime.UtcNow.ToString(TimeFormat, Inv);
        foreach (string f in new[] { "SYSUTCDATETIME", "GETUTCDATE", "SYSDATETIME", "GETDATE" })
            _db.CreateFunction(f, Now);
        // Only these units are handled; SQL Server also accepts quarter, week, millisecond and
        // others.
        _db.CreateFunction("DATEADD", (string unit, long n, string date) =>
        {
            DateTime d = DateTime.Parse(date, Inv);
            return (unit.ToLowerInvariant() switch
            {
                "year" or "yy" or "yyyy" => d.AddYears((int)n),
                "month" or "mm" or "m" => d.AddMonths((int)n),
                "day" or "dd" or "d" => d.AddDays(n),
                "hour" or "hh" => d.AddHours(n),
                "minute" or "mi" or "n" => d.AddMinutes(n),
                "second" or "ss" or "s" => d.AddSeconds(n),
                _ => throw new ArgumentException("DATEADD unit not supported by the stand-in: " + unit),
            }).ToString(TimeFormat, Inv);
        });
        _db.CreateFunction("LEFT", (string? s, long n) => s == null ? null : s.Substring(0, (int)Math.Min(n, s.Length)));
        _db.CreateFunction("LEN", (string? s) => s == null ? (long?)null : s.TrimEnd().Length);
        _db.CreateFunction("DB_NAME", () => "StandIn");
    }

    /// <summary>Runs one batch and writes its results, or its first error, as TDS tokens.</summary>
    public void ExecuteBatch(string sql, IReadOnlyDictionary<string, object?> parameters, Session session, TokenWriter tokens, bool rpc)
    {
        var planned = new List<string>();
        // Every batch runs under one lock on one shared database, so sessions never run
        // concurrently as they do in SQL Server.
        lock (_gate)
        {
            foreach (string statement in SplitStatements(sql))
            {
                try
                {
                    Match set = SetOption.Match(statement);
                    if (set.Success)
                    {
                        if (set.Groups[1].Value.Equals("SHOWPLAN_XML", StringComparison.OrdinalIgnoreCase))
                            session.ShowPlanXml = set.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
                        EndStatement(tokens, rpc, 0, count: false); // other session options are accepted as they are
                    }
                    else if (session.ShowPlanXml)
                        planned.Add(statement); // not executed: only its plan comes back
                    else
                        Execute(statement, parameters, tokens, rpc);
                }
                catch (Exception ex) when (ex is SqliteException or ArgumentException or FormatException or InvalidOperationException)
                {
                    // Every error is number 50000 and ends the batch, while SQL Server reports
                    // each error's own number and often goes on with the next statement.
                    tokens.Error(50000, ex is SqliteException se ? se.Message.Replace("SQLite Error " + se.SqliteErrorCode + ": ", "") : ex.Message);
                    Finish(tokens, rpc, TokenWriter.DoneError);
                    return;
                }
            }
            if (planned.Count > 0)
            {
                string xml = ShowPlan(planned, parameters);
                tokens.ColumnMetadata(new[] { "Microsoft SQL Server 2005 XML Showplan" });
                tokens.Row(new[] { xml });
                EndStatement(tokens, rpc, 1, count: true);
            }
        }
        Finish(tokens, rpc, 0);
    }

    private static void EndStatement(TokenWriter tokens, bool rpc, long rows, bool count)
    {
        ushort status = (ushort)(TokenWriter.DoneMore | (count ? TokenWriter.DoneCount : 0));
        if (rpc) tokens.DoneInProc(status, rows);
        else tokens.Done(status, 0xC1, rows);
    }

    private static void Finish(TokenWriter tokens, bool rpc, ushort status)
    {
        if (rpc) tokens.DoneProc(status);
        else tokens.Done(status, 0, 0);
    }

    private void Execute(string statement, IReadOnlyDictionary<string, object?> parameters, TokenWriter tokens, bool rpc)
    {
        using SqliteCommand cmd = Command(Translate(statement), parameters);
        using SqliteDataReader reader = cmd.ExecuteReader();
        if (reader.FieldCount == 0)
        {
            EndStatement(tokens, rpc, Math.Max(reader.RecordsAffected, 0), count: true);
            return;
        }
        var names = new string[reader.FieldCount];
        for (int i = 0; i < names.Length; i++) names[i] = reader.GetName(i);
        tokens.ColumnMetadata(names);
        long rows = 0;
        while (reader.Read())
        {
            var values = new string?[names.Length];
            // Values are sent as text, with only column names as metadata, unlike SQL Server's
            // typed columns.
            for (int i = 0; i < values.Length; i++) values[i] = Text(reader.GetValue(i));
            tokens.Row(values);
            rows++;
        }
        EndStatement(tokens, rpc, rows, count: true);
    }

    private SqliteCommand Command(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        var cmd = new SqliteCommand(sql, _db);
        foreach (var (name, value) in parameters)
            if (sql.Contains(name, StringComparison.OrdinalIgnoreCase))
                cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>An estimated plan as showplan XML, from SQLite's EXPLAIN QUERY PLAN of each statement.</summary>
    private string ShowPlan(IEnumerable<string> statements, IReadOnlyDictionary<string, object?> parameters)
    {
        var xml = new StringBuilder("<ShowPlanXML xmlns=\"http://schemas.microsoft.com/sqlserver/2004/07/showplan\" Version=\"1.564\" Build=\"stand-in\"><BatchSequence><Batch><Statements>");
        foreach (string statement in statements)
        {
            xml.Append("<StmtSimple StatementText=\"").Append(SecurityElement.Escape(statement)).Append("\"><QueryPlan>");
            using SqliteCommand cmd = Command("EXPLAIN QUERY PLAN " + Translate(statement), parameters);
            using SqliteDataReader reader = cmd.ExecuteReader();
            // Plan nodes are SQLite's query plan steps, not SQL Server operators with costs.
            while (reader.Read())
                xml.Append("<RelOp NodeId=\"").Append(reader.GetInt64(0)).Append("\" Parent=\"").Append(reader.GetInt64(1))
                   .Append("\" LogicalOp=\"").Append(SecurityElement.Escape(reader.GetString(3))).Append("\" />");
            xml.Append("</QueryPlan></StmtSimple>");
        }
        return xml.Append("</Statements></Batch></BatchSequence></ShowPlanXML>").ToString();
    }

    /// <summary>T-SQL to SQLite: TOP (n) becomes LIMIT n, N'' literals plain ones, DATEADD's unit a string.</summary>
    internal static string Translate(string statement)
    {
        string sql = UnicodeLiteral.Replace(statement, "'");
        sql = DateAddUnit.Replace(sql, m => "DATEADD('" + m.Groups[1].Value + "',");
        Match top = Top.Match(sql);
        if (top.Success)
        {
            string n = top.Groups[1].Success ? top.Groups[1].Value : top.Groups[2].Value;
            sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "SELECT") + " LIMIT " + n;
        }
        return sql;
    }

    private static string? Text(object value) => value switch
    {
        DBNull => null,
        double d => d.ToString("R", Inv),
        byte[] b => "0x" + Convert.ToHexString(b),
        _ => Convert.ToString(value, Inv),
    };

    /// <summary>Splits a batch on semicolons outside strings, quoted names and comments.</summary>
    internal static List<string> SplitStatements(string sql)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c == '\'' || c == '"' || c == '[')
            {
                char close = c == '[' ? ']' : c;
                int end = sql.IndexOf(close, i + 1);
                end = end < 0 ? sql.Length - 1 : end;
                current.Append(sql, i, end - i + 1);
                i = end;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                int end = sql.IndexOf('\n', i);
                i = end < 0 ? sql.Length : end;
                current.Append('\n');
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 1;
                current.Append(' ');
            }
            else if (c == ';')
            {
                Add();
            }
            else current.Append(c);
        }
        Add();
        return result;

        void Add()
        {
            string s = current.ToString().Trim();
            if (s.Length > 0) result.Add(s);
            current.Clear();
        }
    }
}
