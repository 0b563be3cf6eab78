/*
 * Answers schema questions by opening a new connection for each public call and running catalog
 * queries through one helper, QueryAsync, which returns every column as invariant text or null.
 * ListTablesAsync lists user tables with row counts. DescribeObjectAsync resolves a possibly
 * bracketed, possibly schema-qualified name to a table or view, then renders its columns, indexes
 * and foreign keys from three more queries that share one connection and one object id.
 * ReadServerInfoAsync returns the three SERVERPROPERTY values the prompt builder uses. Names and
 * ids reach SQL only as typed parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using SqlSage.Contracts;

namespace SqlSage.Data
{
    /// <summary>
    /// Reads schema from the sys catalog views (SQL Server 2016 and later) and renders it as
    /// prompt-ready text. Object names are always passed as parameters, never spliced into SQL.
    /// </summary>
    public sealed class SysCatalogSchemaReader : ISchemaReader
    {
        /// <summary>
        /// Applies to each command; the time allowed to open the connection comes from the
        /// connection string.
        /// </summary>
        private const int TimeoutSeconds = 30;

        /// <summary>
        /// The row count sums sys.partitions for the heap (index_id 0) or the clustered index (1),
        /// so each row is counted once; it is metadata, not a COUNT(*). is_ms_shipped = 0 leaves
        /// out tables shipped with the system.
        /// </summary>
        private const string TablesSql = @"
SELECT s.name AS schema_name, t.name AS table_name,
       (SELECT SUM(p.rows) FROM sys.partitions p
        WHERE p.object_id = t.object_id AND p.index_id IN (0, 1)) AS row_count
FROM sys.tables t
JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE t.is_ms_shipped = 0
ORDER BY s.name, t.name;";

        private const string ObjectSql = @"
SELECT o.object_id, s.name AS schema_name, o.name, o.type_desc
FROM sys.objects o
JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE o.name = @name AND (@schema IS NULL OR s.name = @schema) AND o.type IN ('U', 'V')
ORDER BY s.name;";

        /// <summary>
        /// Joining on user_type_id gives alias types their own name; max_length is in bytes, which
        /// FormatType converts.
        /// </summary>
        private const string ColumnsSql = @"
SELECT c.name, ty.name AS type_name, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity
FROM sys.columns c
JOIN sys.types ty ON ty.user_type_id = c.user_type_id
WHERE c.object_id = @object_id
ORDER BY c.column_id;";

        /// <summary>
        /// index_id &gt; 0 skips the heap entry, and included columns are filtered out, so each
        /// index lists only its key columns, in key order.
        /// </summary>
        private const string IndexesSql = @"
SELECT i.name, i.type_desc, i.is_primary_key, i.is_unique, col.name AS column_name
FROM sys.indexes i
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
WHERE i.object_id = @object_id AND i.index_id > 0 AND ic.is_included_column = 0
ORDER BY i.index_id, ic.key_ordinal;";

        /// <summary>
        /// Returns one row per column pair of each foreign key, ordered by key and then by column
        /// position, naming the referenced schema, table and column.
        /// </summary>
        private const string ForeignKeysSql = @"
SELECT fk.name, pc.name AS column_name, rs.name AS ref_schema, ro.name AS ref_table, rc.name AS ref_column
FROM sys.foreign_keys fk
JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id
JOIN sys.objects ro ON ro.object_id = fkc.referenced_object_id
JOIN sys.schemas rs ON rs.schema_id = ro.schema_id
JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
WHERE fk.parent_object_id = @object_id
ORDER BY fk.name, fkc.constraint_column_id;";

        /// <summary>
        /// The casts turn each sql_variant into a plain type, so QueryAsync renders them as
        /// ordinary text.
        /// </summary>
        private const string ServerInfoSql = @"
SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS product_version,
       CAST(SERVERPROPERTY('EngineEdition') AS int) AS engine_edition,
       CAST(SERVERPROPERTY('ProductMajorVersion') AS int) AS product_major_version;";

        public async Task<string> ListTablesAsync(ConnectionContext connection, CancellationToken ct)
        {
            using (SqlConnection conn = await OpenAsync(connection, ct).ConfigureAwait(false))
            {
                List<string[]> rows = await QueryAsync(conn, TablesSql, null, ct).ConfigureAwait(false);
                // A database with no user tables gets a fixed sentence instead of an empty list.
                if (rows.Count == 0) return "No user tables in this database.";
                var sb = new StringBuilder();
                sb.AppendLine("Tables (schema.name, approximate rows):");
                foreach (string[] r in rows)
                    sb.Append("- ").Append(r[0]).Append('.').Append(r[1]).Append(" (").Append(r[2] ?? "0").AppendLine(" rows)");
                return sb.ToString();
            }
        }

        public async Task<string> DescribeObjectAsync(ConnectionContext connection, string schemaQualifiedName, CancellationToken ct)
        {
            // Splits the name before opening the connection; "[dbo].[Orders]" gives schema dbo and
            // name Orders.
            SplitName(schemaQualifiedName, out string schema, out string name);
            using (SqlConnection conn = await OpenAsync(connection, ct).ConfigureAwait(false))
            {
                List<string[]> objects = await QueryAsync(conn, ObjectSql, cmd =>
                {
                    cmd.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 128).Value = name;
                    // A missing schema is sent as DBNull, so the @schema IS NULL branch of
                    // ObjectSql matches any schema.
                    cmd.Parameters.Add("@schema", System.Data.SqlDbType.NVarChar, 128).Value = (object)schema ?? DBNull.Value;
                }, ct).ConfigureAwait(false);
                if (objects.Count == 0)
                    return "Object '" + schemaQualifiedName + "' was not found (no table or view with that name in this database).";

                // When the name exists in several schemas, only the first in schema-name order is
                // described.
                string[] obj = objects[0];
                // QueryAsync returned object_id as text; it is parsed back to int for the typed
                // parameter that all three follow-up queries reuse.
                int objectId = int.Parse(obj[0], CultureInfo.InvariantCulture);
                Action<SqlCommand> byId = cmd => cmd.Parameters.Add("@object_id", System.Data.SqlDbType.Int).Value = objectId;

                var sb = new StringBuilder();
                // The header uses the catalog's own schema, name and type_desc, e.g. dbo.Orders
                // (USER_TABLE), not the text the caller passed.
                sb.Append(obj[1]).Append('.').Append(obj[2]).Append(" (").Append(obj[3]).AppendLine(")");

                sb.AppendLine("Columns:");
                foreach (string[] c in await QueryAsync(conn, ColumnsSql, byId, ct).ConfigureAwait(false))
                {
                    sb.Append("- ").Append(c[0]).Append(' ').Append(FormatType(c[1], c[2], c[3], c[4]))
                      .Append(IsTrue(c[5]) ? " NULL" : " NOT NULL");
                    if (IsTrue(c[6])) sb.Append(" IDENTITY");
                    sb.AppendLine();
                }

                // Rows come ordered by index, then key column: one entry per index, its columns in key order.
                var indexes = new List<(string Name, string Kind, List<string> Columns)>();
                foreach (string[] i in await QueryAsync(conn, IndexesSql, byId, ct).ConfigureAwait(false))
                {
                    // A new entry starts only when the name differs from the last entry's, which
                    // relies on the ORDER BY; a NULL name shows as (unnamed). The kind reads e.g.
                    // PRIMARY KEY CLUSTERED, UNIQUE NONCLUSTERED or plain NONCLUSTERED.
                    if (indexes.Count == 0 || indexes[indexes.Count - 1].Name != (i[0] ?? "(unnamed)"))
                        indexes.Add((i[0] ?? "(unnamed)", IsTrue(i[2]) ? "PRIMARY KEY " + i[1] : (IsTrue(i[3]) ? "UNIQUE " : string.Empty) + i[1], new List<string>()));
                    indexes[indexes.Count - 1].Columns.Add(i[4]);
                }
                // The index and foreign key sections are left out when empty; the Columns heading
                // is always written.
                if (indexes.Count > 0)
                {
                    sb.AppendLine("Indexes:");
                    foreach (var i in indexes)
                        sb.Append("- ").Append(i.Name).Append(": ").Append(i.Kind)
                          .Append(" (").Append(string.Join(", ", i.Columns)).AppendLine(")");
                }

                List<string[]> fks = await QueryAsync(conn, ForeignKeysSql, byId, ct).ConfigureAwait(false);
                if (fks.Count > 0)
                {
                    sb.AppendLine("Foreign keys:");
                    foreach (string[] f in fks)
                        sb.Append("- ").Append(f[0]).Append(": ").Append(f[1]).Append(" -> ")
                          .Append(f[2]).Append('.').Append(f[3]).Append('(').Append(f[4]).AppendLine(")");
                }
                return sb.ToString();
            }
        }

        /// <summary>Reads SERVERPROPERTY ProductVersion, EngineEdition and ProductMajorVersion.</summary>
        public async Task<ServerInfo> ReadServerInfoAsync(ConnectionContext connection, CancellationToken ct)
        {
            using (SqlConnection conn = await OpenAsync(connection, ct).ConfigureAwait(false))
            {
                List<string[]> rows = await QueryAsync(conn, ServerInfoSql, null, ct).ConfigureAwait(false);
                // Connection and query failures propagate. An empty result becomes a row of three
                // nulls, giving a ServerInfo with a null version, edition and major.
                string[] r = rows.Count > 0 ? rows[0] : new string[3];
                return new ServerInfo(r[0], ParseInt(r[1]), ParseInt(r[2]));
            }
        }

        /// <summary>
        /// Returns an open connection that the caller owns and disposes. If opening fails, the
        /// connection is disposed here before the exception is rethrown.
        /// </summary>
        private static async Task<SqlConnection> OpenAsync(ConnectionContext connection, CancellationToken ct)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            var conn = new SqlConnection(connection.ConnectionString);
            try
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);
                return conn;
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        /// <summary>Runs one query; every value comes back as invariant text, NULL as null.</summary>
        private static async Task<List<string[]>> QueryAsync(SqlConnection conn, string sql, Action<SqlCommand> addParameters, CancellationToken ct)
        {
            var rows = new List<string[]>();
            using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = TimeoutSeconds })
            {
                // The optional callback adds parameters before execution; null means the query
                // takes none.
                addParameters?.Invoke(cmd);
                using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        var row = new string[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                            row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>"dbo.Orders", "[dbo].[Orders]" or "Orders" (any schema).</summary>
        private static void SplitName(string qualified, out string schema, out string name)
        {
            // A null name becomes empty text. Only the last dot splits, so "sales.dbo.Orders"
            // gives schema "sales.dbo" and name Orders. A leading dot (position 0) is not a split,
            // so ".Orders" keeps its dot in the name.
            string text = (qualified ?? string.Empty).Trim();
            int dot = text.LastIndexOf('.');
            schema = dot > 0 ? Unbracket(text.Substring(0, dot)) : null;
            name = Unbracket(dot > 0 ? text.Substring(dot + 1) : text);
        }

        private static string Unbracket(string part)
        {
            string p = part.Trim();
            // Strips one matching pair of square brackets or double quotes, e.g. [Orders] becomes
            // Orders; mismatched or lone delimiters are kept.
            if (p.Length >= 2 && ((p[0] == '[' && p[p.Length - 1] == ']') || (p[0] == '"' && p[p.Length - 1] == '"')))
                p = p.Substring(1, p.Length - 2);
            return p;
        }

        private static string FormatType(string type, string maxLength, string precision, string scale)
        {
            string t = (type ?? "?").ToLowerInvariant();
            // A max_length of -1 marks a max type; an unparseable length counts as 0.
            int len = ParseInt(maxLength) ?? 0;
            switch (t)
            {
                case "varchar": case "char": case "varbinary": case "binary":
                    return t + "(" + (len == -1 ? "max" : len.ToString(CultureInfo.InvariantCulture)) + ")";
                case "nvarchar": case "nchar":
                    // Unicode types store two bytes per character, so a max_length of 100 prints
                    // as nvarchar(50).
                    return t + "(" + (len == -1 ? "max" : (len / 2).ToString(CultureInfo.InvariantCulture)) + ")";
                case "decimal": case "numeric":
                    // Precision and scale are inserted as the text QueryAsync produced, e.g.
                    // decimal(18,2).
                    return t + "(" + precision + "," + scale + ")";
                default:
                    // Any other type prints by name alone, with no length or precision.
                    return t;
            }
        }

        /// <summary>
        /// Accepts "1" and any casing of "True"; null and anything else are false.
        /// </summary>
        private static bool IsTrue(string value) => value == "1" || string.Equals(value, "True", StringComparison.OrdinalIgnoreCase);

        private static int? ParseInt(string value)
            => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : (int?)null;
    }
}
