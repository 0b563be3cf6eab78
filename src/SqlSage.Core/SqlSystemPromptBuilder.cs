/*
 * Assembles the assistant's system prompt as plain text lines: a fixed identity, a connection
 * line, an optional engine line, bulleted version or edition caveats, and a fixed tools section.
 * The major version comes from productMajorVersion when given, else it is parsed from the first
 * line of the version string. That major version and the engine edition decide the engine name and
 * which caveats apply. The helpers return null or nothing on missing input, so a call with all
 * nulls still yields a complete prompt, only without an engine line.
 */
using System;
using System.Globalization;
using System.Text;
using SqlSage.Contracts;

namespace SqlSage.Core
{
    /// <summary>
    /// Builds the SQL assistant's system prompt: who it is, what it is connected to, what the
    /// connected engine can and cannot do, and how its tools behave.
    /// </summary>
    public static class SqlSystemPromptBuilder
    {
        // SERVERPROPERTY('EngineEdition') values that change what T-SQL is available.
        private const int AzureSqlDatabase = 5;
        private const int AzureSynapse = 6;
        private const int ManagedInstance = 8;
        private const int AzureSqlEdge = 9;
        /// <summary>
        /// AzureSynapse and SynapseServerless share one display name and one caveat below.
        /// </summary>
        private const int SynapseServerless = 11;

        /// <param name="connection">The active connection, or null when none is open.</param>
        /// <param name="serverVersion">SERVERPROPERTY('ProductVersion'), e.g. "16.0.4135.4".</param>
        /// <param name="productMajorVersion">SERVERPROPERTY('ProductMajorVersion'), e.g. 16.</param>
        /// <param name="engineEdition">SERVERPROPERTY('EngineEdition').</param>
        /// <param name="maskConnection">When true the connection line leaves out the server name.</param>
        public static string Build(ConnectionContext? connection, string? serverVersion, int? productMajorVersion,
            int? engineEdition, bool maskConnection)
        {
            var sb = new StringBuilder();
            sb.AppendLine("You are SQL Sage, a SQL Server assistant inside SQL Server Management Studio.");
            sb.AppendLine("Answer questions about the user's database precisely. Write T-SQL in ```sql code blocks so the user can insert it into the editor.");
            sb.AppendLine();

            // Without a connection the prompt tells the model to ask the user to connect, and no
            // database line is written.
            if (connection == null)
            {
                sb.AppendLine("Connection: none. Ask the user to connect in Object Explorer before anything that needs the database.");
            }
            else
            {
                // A blank database name still yields a connection line, with a placeholder in
                // place of the name.
                string database = string.IsNullOrWhiteSpace(connection.Database) ? "(default database)" : connection.Database;
                sb.Append("Connection: database ").Append(database);
                // maskConnection drops only the server name; the database part is always written.
                if (!maskConnection && !string.IsNullOrWhiteSpace(connection.Server))
                    sb.Append(" on server ").Append(connection.Server);
                sb.AppendLine(".");
            }

            // An explicit major version wins over parsing; with productMajorVersion null and
            // serverVersion "16.0.4135.4", ParseMajor gives 16.
            int? major = productMajorVersion ?? ParseMajor(serverVersion);
            string? firstLine = FirstLine(serverVersion);
            // The engine line appears if any of the three facts is known. With only engineEdition
            // it names the edition without a version, and an unrecognised edition reads as SQL
            // Server.
            if (firstLine != null || major != null || engineEdition != null)
            {
                sb.Append("Engine: ").Append(EditionName(engineEdition));
                // The whole first line of the version string is preferred; the bare major number
                // is used only when no version string was given.
                if (firstLine != null) sb.Append(", version ").Append(firstLine);
                else if (major != null) sb.Append(", major version ").Append(major.Value.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine(".");
            }

            // Caveats are added as "- " bullets right after the engine line, before the blank line
            // and the tools section.
            foreach (string caveat in Caveats(major, engineEdition))
                sb.Append("- ").AppendLine(caveat);

            sb.AppendLine();
            // The tools text is fixed and depends on neither the connection nor the engine.
            sb.AppendLine("Tools: list_tables and get_schema read the catalog; execute_query runs read-only SQL and returns rows (capped);");
            sb.AppendLine("explain_plan returns the estimated plan without running the query; the query_store_* tools read Query Store (call query_store_status first).");
            sb.AppendLine("Writes and DDL (INSERT, UPDATE, DELETE, MERGE, CREATE, ALTER, DROP, EXEC ...) are never run: the tool returns them as needing the user's confirmation.");
            sb.AppendLine("Show such statements to the user to review and run themselves; never claim they were executed.");
            sb.AppendLine("Use the tools to check table and column names instead of guessing.");
            return sb.ToString();
        }

        private static string EditionName(int? engineEdition)
        {
            // Any value other than the named Azure editions, null included, falls back to SQL
            // Server.
            switch (engineEdition)
            {
                case AzureSqlDatabase: return "Azure SQL Database";
                case ManagedInstance: return "Azure SQL Managed Instance";
                case AzureSynapse:
                case SynapseServerless: return "Azure Synapse Analytics";
                case AzureSqlEdge: return "Azure SQL Edge";
                default: return "SQL Server";
            }
        }

        private static System.Collections.Generic.IEnumerable<string> Caveats(int? major, int? engineEdition)
        {
            // Each Azure edition returns its own caveats and stops with yield break, so version
            // caveats never apply to it even when a major version is known.
            if (engineEdition == AzureSqlDatabase)
            {
                yield return "Azure SQL Database: USE cannot switch databases and three-part cross-database names do not work; there is no SQL Agent, msdb jobs or server-level file access.";
                yield return "Azure SQL Database always runs the latest engine: current T-SQL features are available, subject to the database's compatibility level.";
                yield break;
            }

            if (engineEdition == ManagedInstance)
            {
                yield return "Managed Instance: nearly full SQL Server surface (cross-database queries, SQL Agent), but no access to the host's file system or OS-level features.";
                yield break;
            }

            if (engineEdition == AzureSynapse || engineEdition == SynapseServerless)
            {
                yield return "Synapse: many SQL Server features (e.g. some DMVs, cursors, triggers) are missing; prefer plain set-based T-SQL.";
                yield break;
            }

            // For the remaining editions the caveats add up: each threshold above the major
            // version adds a line. Major 13 yields the 2017, 2019 and 2022 lines, and major 16 or
            // above yields none. An unknown major yields nothing.
            if (major == null) yield break;
            if (major < 13) yield return "Before SQL Server 2016: no STRING_SPLIT, DROP ... IF EXISTS, JSON functions or Query Store.";
            if (major < 14) yield return "Before SQL Server 2017: no STRING_AGG, TRIM, CONCAT_WS or TRANSLATE.";
            if (major < 15) yield return "Before SQL Server 2019: no APPROX_COUNT_DISTINCT and no scalar UDF inlining.";
            if (major < 16) yield return "Before SQL Server 2022: no GREATEST/LEAST, GENERATE_SERIES, DATE_BUCKET, IS [NOT] DISTINCT FROM or STRING_SPLIT ordinal.";
        }

        private static string? FirstLine(string? serverVersion)
        {
            // Blank input gives null. Otherwise it keeps the trimmed text up to the first CR or
            // LF, so a multi-line value keeps only its first line.
            if (string.IsNullOrWhiteSpace(serverVersion)) return null;
            string trimmed = serverVersion!.Trim();
            int nl = trimmed.IndexOfAny(new[] { '\r', '\n' });
            return nl >= 0 ? trimmed.Substring(0, nl).Trim() : trimmed;
        }

        private static int? ParseMajor(string? serverVersion)
        {
            // Parses the text before the first dot, so "16.0.4135.4" gives 16. A line without a
            // dot is parsed whole, and a head that is not an integer gives null.
            string? line = FirstLine(serverVersion);
            if (line == null) return null;
            int dot = line.IndexOf('.');
            string head = dot >= 0 ? line.Substring(0, dot) : line;
            return int.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out int major) ? major : (int?)null;
        }
    }
}
