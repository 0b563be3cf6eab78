// Stand-in for SQL Server on this machine: fills the sys catalog tables from the structure that
// SQLite reports for the dbo tables and views, so catalog queries describe what really is there.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

internal sealed class CatalogBuilder(SqliteConnection db)
{
    private const int DboSchemaId = 1;
    private static readonly Regex DeclaredType = new(@"^\s*(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
    private readonly Dictionary<string, int> _objectIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _typeIds = new(StringComparer.OrdinalIgnoreCase);
    private int _nextId = 1000;

    public void Fill()
    {
        // Only dbo and sys are created; SQL Server also has guest, INFORMATION_SCHEMA and role
        // schemas.
        Exec("INSERT INTO sys.schemas VALUES (1, 'dbo'), (4, 'sys')");
        var objects = Rows("SELECT name, type FROM dbo.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%' ORDER BY name");
        foreach (var o in objects)
        {
            string name = (string)o[0]!;
            bool table = (string)o[1]! == "table";
            int id = _objectIds[name] = _nextId++;
            string row = $"({id}, @n, {DboSchemaId}, '{(table ? "U" : "V")}', '{(table ? "USER_TABLE" : "VIEW")}', 0)";
            Exec($"INSERT INTO sys.objects VALUES {row}; INSERT INTO sys.{(table ? "tables" : "views")} VALUES {row}", name);
        }
        var pks = objects.ToDictionary(o => (string)o[0]!, o => FillColumns((string)o[0]!));
        foreach (var o in objects)
            if ((string)o[1]! == "table") FillIndexesAndKeys((string)o[0]!, pks[(string)o[0]!]);
    }

    /// <summary>Columns and their types; returns the primary key's column ids in key order.</summary>
    private List<long> FillColumns(string table)
    {
        int id = _objectIds[table];
        var pk = new SortedDictionary<long, long>();
        var columns = Rows($"SELECT cid, name, type, \"notnull\", pk FROM pragma_table_info(@n, 'dbo')", table);
        foreach (var c in columns)
        {
            long columnId = (long)c[0]! + 1;
            Match m = DeclaredType.Match((string)c[2]!);
            string type = m.Groups[1].Value.ToLowerInvariant() is var t && t.Length > 0 ? (t == "integer" ? "int" : t) : "sql_variant";
            string size = m.Groups[2].Value;
            int length = size.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1
                : int.TryParse(size, out int n) ? (type.StartsWith('n') ? 2 * n : n)
                : type switch { "bigint" or "datetime2" or "float" => 8, "int" => 4, "bit" => 1, "date" => 3, _ => 16 };
            int precision = type is "decimal" or "numeric" && int.TryParse(size, out int p) ? p : 0;
            int scale = int.TryParse(m.Groups[3].Value, out int s) ? s : 0;
            // Identity is inferred from a lone INTEGER primary key, while SQL Server flags only
            // columns declared IDENTITY.
            bool identity = (long)c[4]! == 1 && columns.Count(x => (long)x[4]! > 0) == 1 && ((string)c[2]!).Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
            if ((long)c[4]! > 0) pk[(long)c[4]!] = columnId;
            // decimal always gets max_length 9 here, whereas SQL Server gives 5, 9, 13 or 17 bytes
            // by precision.
            Exec($"INSERT INTO sys.columns VALUES ({id}, {columnId}, @n, {TypeId(type)}, {(type == "decimal" ? 9 : length)}, {precision}, {scale}, {((long)c[3]! == 1 || (long)c[4]! > 0 ? 0 : 1)}, {(identity ? 1 : 0)})", (string)c[1]!);
        }
        return pk.Values.ToList();
    }

    private void FillIndexesAndKeys(string table, List<long> pk)
    {
        int id = _objectIds[table];
        long rowCount = (long)Rows($"SELECT COUNT(*) FROM dbo.[{table}]")[0][0]!;
        int indexId = 1;
        if (pk.Count > 0)
        {
            Exec($"INSERT INTO sys.indexes VALUES ({id}, 1, @n, 'CLUSTERED', 1, 1)", "PK_" + table);
            for (int i = 0; i < pk.Count; i++)
                Exec($"INSERT INTO sys.index_columns VALUES ({id}, 1, {i + 1}, {pk[i]}, {i + 1}, 0)");
        }
        else
        {
            Exec($"INSERT INTO sys.indexes VALUES ({id}, 0, NULL, 'HEAP', 0, 0)");
            indexId = 0;
        }
        // Only the clustered index or heap gets a partition row; SQL Server also lists a partition
        // for each nonclustered index.
        Exec($"INSERT INTO sys.partitions VALUES ({id}, {indexId}, {rowCount})");

        int next = 2;
        foreach (var ix in Rows("SELECT name, \"unique\" FROM pragma_index_list(@n, 'dbo') WHERE origin = 'c' ORDER BY name", table))
        {
            string name = (string)ix[0]!;
            int ixId = next++;
            Exec($"INSERT INTO sys.indexes VALUES ({id}, {ixId}, @n, 'NONCLUSTERED', 0, {ix[1]})", name);
            foreach (var col in Rows("SELECT seqno, cid FROM pragma_index_info(@n, 'dbo')", name))
                Exec($"INSERT INTO sys.index_columns VALUES ({id}, {ixId}, {(long)col[0]! + 1}, {(long)col[1]! + 1}, {(long)col[0]! + 1}, 0)");
        }

        foreach (var fk in Rows("SELECT id, \"table\" FROM pragma_foreign_key_list(@n, 'dbo') GROUP BY id, \"table\" ORDER BY id", table))
        {
            string referenced = (string)fk[1]!;
            int fkId = _nextId++;
            Exec($"INSERT INTO sys.foreign_keys VALUES ({fkId}, @n, {id}, {_objectIds[referenced]})", $"FK_{table}_{referenced}");
            foreach (var col in Rows($"SELECT seq, \"from\", \"to\" FROM pragma_foreign_key_list(@n, 'dbo') WHERE id = {fk[0]} ORDER BY seq", table))
                Exec($@"INSERT INTO sys.foreign_key_columns SELECT {fkId}, {(long)col[0]! + 1}, {id}, pc.column_id, {_objectIds[referenced]}, rc.column_id
                        FROM sys.columns pc, sys.columns rc
                        WHERE pc.object_id = {id} AND pc.name = '{col[1]}' AND rc.object_id = {_objectIds[referenced]} AND rc.name = '{col[2]}'");
        }
    }

    private int TypeId(string type)
    {
        if (_typeIds.TryGetValue(type, out int id)) return id;
        // Type ids count up from 100 in order of first use, unlike SQL Server's fixed system type
        // ids.
        id = _typeIds[type] = 100 + _typeIds.Count;
        Exec($"INSERT INTO sys.types VALUES ({id}, {id}, @n)", type);
        return id;
    }

    private void Exec(string sql, string? name = null)
    {
        using var cmd = new SqliteCommand(sql, db);
        if (name != null) cmd.Parameters.AddWithValue("@n", name);
        cmd.ExecuteNonQuery();
    }

    private List<object?[]> Rows(string sql, string? name = null)
    {
        using var cmd = new SqliteCommand(sql, db);
        if (name != null) cmd.Parameters.AddWithValue("@n", name);
        using var reader = cmd.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            reader.GetValues(row!);
            rows.Add(row);
        }
        return rows;
    }
}
