/*
 * Exposes a fixed set of named SQL Server tools to a language-model caller and dispatches each
 * invocation by tool name. Arguments arrive as one JSON string and are read one property at a time
 * by small parsers that fall back to a default or null. Text sent to execute_query passes through
 * the classifier first, and only statements not flagged for confirmation reach the executor. The
 * Query Store tools build catalog queries from clamped integers and fixed ORDER BY fragments,
 * while explain_plan opens its own connection. Results come back as JSON text, and every failure
 * except cancellation becomes an error result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using SqlSage.Contracts;
using System.Globalization;

namespace SqlSage.Data
{
    /// <summary>
    /// The LLM-facing tool surface. Read tools run directly; a statement that is not read-only
    /// is not executed and is returned as needing user confirmation.
    /// </summary>
    public sealed class SqlToolHandler : ISqlToolHandler
    {
        private readonly ConnectionContext _connection;
        private readonly ISqlClassifier _classifier;
        private readonly ISchemaReader _schema;
        private readonly IQueryExecutor _executor;
        /// <summary>
        /// Passed to every executor call as its row limit; it is not used by explain_plan.
        /// </summary>
        private readonly int _rowLimit;
        /// <summary>
        /// Used as the executor timeout and as CommandTimeout for both commands in
        /// GetEstimatedPlanAsync.
        /// </summary>
        private readonly int _timeoutSeconds;

        public SqlToolHandler(ConnectionContext connection,
                              ISqlClassifier? classifier = null,
                              ISchemaReader? schemaReader = null,
                              IQueryExecutor? executor = null,
                              int rowLimit = 200,
                              int timeoutSeconds = 30)
        {
            // The connection is the only required dependency; any other dependency left null is
            // replaced by a default concrete implementation.
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _classifier = classifier ?? new ScriptDomSqlClassifier();
            _schema = schemaReader ?? new SysCatalogSchemaReader();
            _executor = executor ?? new SqlClientQueryExecutor();
            _rowLimit = rowLimit;
            _timeoutSeconds = timeoutSeconds;
        }

        /// <summary>
        /// Builds a new array on each call, and each entry carries a name, a description and a JSON
        /// Schema string. The names must match the case labels in InvokeAsync exactly, or a call
        /// reaches the default branch as an unknown tool.
        /// </summary>
        public IReadOnlyList<ToolDefinition> GetToolDefinitions() => new[]
        {
            new ToolDefinition(
                "list_tables",
                "List user tables in the current database with approximate row counts.",
                "{\"type\":\"object\",\"properties\":{},\"additionalProperties\":false}"),
            new ToolDefinition(
                "get_schema",
                "Describe one table/view: columns, types, keys, indexes and foreign keys.",
                "{\"type\":\"object\",\"properties\":{\"object_name\":{\"type\":\"string\",\"description\":\"Schema-qualified name, e.g. dbo.Orders\"}},\"required\":[\"object_name\"],\"additionalProperties\":false}"),
            new ToolDefinition(
                "execute_query",
                "Run a T-SQL query. Only read-only SELECT executes automatically; writes and DDL are refused and require user confirmation in the UI.",
                "{\"type\":\"object\",\"properties\":{\"sql\":{\"type\":\"string\"}},\"required\":[\"sql\"],\"additionalProperties\":false}"),
            new ToolDefinition(
                "explain_plan",
                "Return the estimated execution plan (SHOWPLAN_XML) for a query WITHOUT executing it.",
                "{\"type\":\"object\",\"properties\":{\"sql\":{\"type\":\"string\"}},\"required\":[\"sql\"],\"additionalProperties\":false}"),
            new ToolDefinition(
                "query_store_status",
                "Check whether Query Store is enabled for the current database. CALL THIS FIRST before other query_store_* tools. Returns the actual state (OFF/READ_ONLY/READ_WRITE).",
                "{\"type\":\"object\",\"properties\":{},\"additionalProperties\":false}"),
            new ToolDefinition(
                "query_store_top_queries",
                "Top N most expensive queries from Query Store, with query text and aggregate runtime stats. Metric: 'duration' (default), 'cpu' or 'reads'. Requires Query Store to be ON.",
                "{\"type\":\"object\",\"properties\":{\"n\":{\"type\":\"integer\",\"description\":\"How many queries (1-100, default 10)\"},\"metric\":{\"type\":\"string\",\"enum\":[\"duration\",\"cpu\",\"reads\"],\"description\":\"Ranking metric (default duration)\"}},\"additionalProperties\":false}"),
            new ToolDefinition(
                "query_store_regressed",
                "Queries whose average duration regressed in a recent window vs an earlier baseline window (Query Store). Params: recent_hours (default 1), history_hours (default 24, must exceed recent_hours), n (default 10). Requires Query Store to be ON.",
                "{\"type\":\"object\",\"properties\":{\"n\":{\"type\":\"integer\"},\"recent_hours\":{\"type\":\"integer\"},\"history_hours\":{\"type\":\"integer\"}},\"additionalProperties\":false}"),
            new ToolDefinition(
                "query_store_plan",
                "Return the stored execution plan(s) (XML) for a given Query Store query_id, including whether a plan is forced. Requires Query Store to be ON.",
                "{\"type\":\"object\",\"properties\":{\"query_id\":{\"type\":\"integer\"}},\"required\":[\"query_id\"],\"additionalProperties\":false}"),
        };

        public async Task<ToolResult> InvokeAsync(ToolInvocation invocation, CancellationToken ct)
        {
            if (invocation == null) throw new ArgumentNullException(nameof(invocation));

            try
            {
                switch (invocation.ToolName)
                {
                    case "list_tables":
                    {
                        string tables = await _schema.ListTablesAsync(_connection, ct).ConfigureAwait(false);
                        return Ok(invocation.CallId, tables);
                    }

                    case "get_schema":
                    {
                        string? name = GetString(invocation.JsonInput, "object_name");
                        if (string.IsNullOrWhiteSpace(name))
                            return Err(invocation.CallId, "Missing required argument 'object_name'.");
                        string description = await _schema.DescribeObjectAsync(_connection, name!, ct).ConfigureAwait(false);
                        return Ok(invocation.CallId, description);
                    }

                    case "execute_query":
                    {
                        string? sql = GetString(invocation.JsonInput, "sql");
                        if (string.IsNullOrWhiteSpace(sql))
                            return Err(invocation.CallId, "Missing required argument 'sql'.");

                        // Only RequiresConfirmation decides the branch, so the classifier alone
                        // determines whether the SQL ever reaches the executor from this tool.
                        SqlClassification cls = _classifier.Classify(sql!);
                        if (cls.RequiresConfirmation)
                        {
                            // The statement is not run; the result reports the upper-cased class
                            // name and the classifier's reason, and it is still sent with the
                            // false flag because nothing failed.
                            string payload = JsonSerializer.Serialize(new
                            {
                                status = "needs_confirmation",
                                classification = cls.Class.ToString().ToUpperInvariant(),
                                reason = cls.Reason,
                                note = "This statement is not read-only. It was NOT executed. Present it to the user for explicit approval before running."
                            });
                            return new ToolResult(invocation.CallId, payload, false);
                        }

                        // Only SQL the classifier did not flag gets here, and it runs with the
                        // handler's row limit and timeout.
                        QueryResult result = await _executor.ExecuteReadOnlyAsync(_connection, sql!, _rowLimit, _timeoutSeconds, ct).ConfigureAwait(false);
                        return new ToolResult(invocation.CallId, RenderResult(result), false);
                    }

                    case "explain_plan":
                    {
                        string? sql = GetString(invocation.JsonInput, "sql");
                        if (string.IsNullOrWhiteSpace(sql))
                            return Err(invocation.CallId, "Missing required argument 'sql'.");
                        string plan = await GetEstimatedPlanAsync(sql!, ct).ConfigureAwait(false);
                        return Ok(invocation.CallId, plan);
                    }

                    case "query_store_status":
                        return await QueryStoreStatusAsync(invocation.CallId, ct).ConfigureAwait(false);

                    case "query_store_top_queries":
                        return await QueryStoreTopQueriesAsync(invocation, ct).ConfigureAwait(false);

                    case "query_store_regressed":
                        return await QueryStoreRegressedAsync(invocation, ct).ConfigureAwait(false);

                    case "query_store_plan":
                        return await QueryStorePlanAsync(invocation, ct).ConfigureAwait(false);

                    default:
                        return Err(invocation.CallId, "Unknown tool: " + invocation.ToolName);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a SQL error, timeout or bad argument, becomes an
                // error result carrying the exception type name and message, so the model can see
                // what went wrong and retry.
                return Err(invocation.CallId, ex.GetType().Name + ": " + ex.Message);
            }
        }

        private async Task<ToolResult> QueryStoreStatusAsync(string callId, CancellationToken ct)
        {
            QueryResult r = await _executor.ExecuteReadOnlyAsync(_connection, @"
SELECT actual_state_desc, desired_state_desc, readonly_reason,
       current_storage_size_mb, max_storage_size_mb
FROM sys.database_query_store_options;", _rowLimit, _timeoutSeconds, ct).ConfigureAwait(false);

            // The first column of the first row is actual_state_desc; with no row at all the state
            // is null.
            string? state = (r.Rows.Count > 0 && r.Rows[0].Count > 0) ? r.Rows[0][0] : null;
            if (state == null)
                return Ok(callId, "Query Store options row not found (Query Store may be unsupported on this edition/version).");

            // The comparison ignores case; only OFF is intercepted, and any other state returns
            // the full options row.
            if (string.Equals(state, "OFF", StringComparison.OrdinalIgnoreCase))
                return Ok(callId, "Query Store is OFF for this database. Enable it (ALTER DATABASE ... SET QUERY_STORE = ON) before using the other query_store_* tools. (Enabling is DDL and must be done by the user; this tool will not turn it on.)");

            return new ToolResult(callId, RenderResult(r), false);
        }

        private async Task<ToolResult> QueryStoreTopQueriesAsync(ToolInvocation invocation, CancellationToken ct)
        {
            // For example, an n of 500 becomes 100 and an n of 0 becomes 1; a missing or
            // unparsable n gives 10.
            int n = GetInt(invocation.JsonInput, "n", def: 10, min: 1, max: 100);
            string? metric = GetString(invocation.JsonInput, "metric");
            string orderExpr;
            // Only these three fixed fragments can reach the ORDER BY clause, because the raw
            // metric string is never placed in the SQL, and any unrecognized or absent metric
            // ranks by duration.
            switch ((metric ?? "duration").ToLowerInvariant())
            {
                case "cpu":
                    orderExpr = "SUM(rs.avg_cpu_time * rs.count_executions)";
                    break;
                case "reads":
                    orderExpr = "SUM(rs.avg_logical_io_reads * rs.count_executions)";
                    break;
                default:
                    orderExpr = "SUM(rs.avg_duration * rs.count_executions)";
                    break;
            }

            // Averages are weighted by execution count across runtime-stat intervals. For example,
            // 10 runs averaging 100 and 30 runs averaging 400 give (1000 + 12000) / 40 = 325.
            // NULLIF turns a zero execution total into NULL instead of a divide-by-zero error, and
            // the query text is cut to 500 characters.
            string sql = $@"
SELECT TOP ({n.ToString(Inv)})
       q.query_id,
       SUM(rs.count_executions) AS executions,
       SUM(rs.avg_duration     * rs.count_executions) / NULLIF(SUM(rs.count_executions),0) AS avg_duration_us,
       SUM(rs.avg_cpu_time     * rs.count_executions) / NULLIF(SUM(rs.count_executions),0) AS avg_cpu_us,
       SUM(rs.avg_logical_io_reads * rs.count_executions) / NULLIF(SUM(rs.count_executions),0) AS avg_logical_reads,
       SUM(rs.avg_duration     * rs.count_executions) AS total_duration_us,
       LEFT(qt.query_sql_text, 500) AS query_text
FROM sys.query_store_runtime_stats rs
JOIN sys.query_store_plan p        ON p.plan_id      = rs.plan_id
JOIN sys.query_store_query q       ON q.query_id     = p.query_id
JOIN sys.query_store_query_text qt ON qt.query_text_id = q.query_text_id
GROUP BY q.query_id, qt.query_sql_text
ORDER BY {orderExpr} DESC;";

            QueryResult r = await _executor.ExecuteReadOnlyAsync(_connection, sql, _rowLimit, _timeoutSeconds, ct).ConfigureAwait(false);
            return new ToolResult(invocation.CallId, RenderResult(r), false);
        }

        private async Task<ToolResult> QueryStoreRegressedAsync(ToolInvocation invocation, CancellationToken ct)
        {
            int n = GetInt(invocation.JsonInput, "n", def: 10, min: 1, max: 100);
            // The recent window spans 1 to 720 hours and the history window spans 2 to 8760 hours,
            // both counted back from now in UTC.
            int recentHours = GetInt(invocation.JsonInput, "recent_hours", def: 1, min: 1, max: 720);
            int historyHours = GetInt(invocation.JsonInput, "history_hours", def: 24, min: 2, max: 8760);
            // Keeps the baseline window non-empty: with recent_hours 48 and history_hours 24,
            // history becomes 49, so the baseline covers the single hour between 49 and 48 hours
            // ago.
            if (historyHours <= recentHours) historyHours = recentHours + 1;

            // The recent CTE covers the last recentHours, and the hist CTE covers the span from
            // historyHours ago up to recentHours ago, so the two windows never overlap. The inner
            // join keeps only queries that ran in both windows. A query qualifies only when its
            // recent average exceeds 1.5 times a non-zero baseline: a baseline of 1000 with a
            // recent average of 1600 qualifies, while 1400 does not.
            string sql = $@"
WITH recent AS (
    SELECT p.query_id,
           SUM(rs.avg_duration * rs.count_executions) / NULLIF(SUM(rs.count_executions),0) AS avg_dur,
           SUM(rs.count_executions) AS execs
    FROM sys.query_store_runtime_stats rs
    JOIN sys.query_store_plan p ON p.plan_id = rs.plan_id
    WHERE rs.last_execution_time >= DATEADD(hour, -{recentHours.ToString(Inv)}, SYSUTCDATETIME())
    GROUP BY p.query_id
),
hist AS (
    SELECT p.query_id,
           SUM(rs.avg_duration * rs.count_executions) / NULLIF(SUM(rs.count_executions),0) AS avg_dur,
           SUM(rs.count_executions) AS execs
    FROM sys.query_store_runtime_stats rs
    JOIN sys.query_store_plan p ON p.plan_id = rs.plan_id
    WHERE rs.last_execution_time >= DATEADD(hour, -{historyHours.ToString(Inv)}, SYSUTCDATETIME())
      AND rs.last_execution_time <  DATEADD(hour, -{recentHours.ToString(Inv)}, SYSUTCDATETIME())
    GROUP BY p.query_id
)
SELECT TOP ({n.ToString(Inv)})
       r.query_id,
       h.avg_dur AS baseline_avg_us,
       r.avg_dur AS recent_avg_us,
       (r.avg_dur - h.avg_dur) AS delta_us,
       r.execs   AS recent_execs,
       LEFT(qt.query_sql_text, 500) AS query_text
FROM recent r
JOIN hist h                        ON h.query_id = r.query_id
JOIN sys.query_store_query q       ON q.query_id = r.query_id
JOIN sys.query_store_query_text qt ON qt.query_text_id = q.query_text_id
WHERE h.avg_dur > 0 AND r.avg_dur > h.avg_dur * 1.5
ORDER BY (r.avg_dur - h.avg_dur) DESC;";

            QueryResult r = await _executor.ExecuteReadOnlyAsync(_connection, sql, _rowLimit, _timeoutSeconds, ct).ConfigureAwait(false);
            return new ToolResult(invocation.CallId, RenderResult(r), false);
        }

        private async Task<ToolResult> QueryStorePlanAsync(ToolInvocation invocation, CancellationToken ct)
        {
            long? queryId = GetLong(invocation.JsonInput, "query_id");
            // Zero and negative ids are rejected here, so only a positive value is formatted into
            // the WHERE clause; a numeric string such as "42" is also accepted by GetLong.
            if (queryId == null || queryId <= 0)
                return Err(invocation.CallId, "Missing or invalid required argument 'query_id' (positive integer).");

            // Returns every stored plan for the query in plan_id order, including the forced flag
            // and the plan XML.
            string sql = $@"
SELECT p.plan_id, p.is_forced_plan, p.last_execution_time, p.query_plan
FROM sys.query_store_plan p
WHERE p.query_id = {queryId.Value.ToString(Inv)}
ORDER BY p.plan_id;";

            QueryResult r = await _executor.ExecuteReadOnlyAsync(_connection, sql, _rowLimit, _timeoutSeconds, ct).ConfigureAwait(false);
            return new ToolResult(invocation.CallId, RenderResult(r), false);
        }

        private async Task<string> GetEstimatedPlanAsync(string sql, CancellationToken ct)
        {
            // Opens a fresh connection from the connection string rather than going through the
            // executor, so the SHOWPLAN setting applies only to this session.
            using (var conn = new SqlConnection(_connection.ConnectionString))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);

                // SET SHOWPLAN_XML has to be sent as its own batch before the query; once it is
                // on, the next batch returns its estimated plan XML as a result row instead of
                // being executed.
                using (var on = new SqlCommand("SET SHOWPLAN_XML ON;", conn))
                {
                    on.CommandTimeout = _timeoutSeconds;
                    await on.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = _timeoutSeconds;
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                    {
                        // Only the first column of the first row is read; a non-null value is
                        // returned, and an empty or null result falls through to the placeholder
                        // text.
                        if (await reader.ReadAsync(ct).ConfigureAwait(false))
                        {
                            if (!reader.IsDBNull(0))
                            {
                                string xml = reader.GetString(0);
                                // Plans longer than 8000 characters are cut to their first 8000
                                // characters and marked, which leaves the returned XML incomplete.
                                if (xml.Length > 8000)
                                    xml = xml.Substring(0, 8000) + "\n<!-- truncated -->";
                                return xml;
                            }
                        }
                    }
                }
            }

            return "(no plan returned)";
        }

        /// <summary>
        /// Writes a JSON object holding status ok, the truncated flag, the column names as an
        /// array, and the rows as an array of string arrays in the same column order.
        /// </summary>
        private static string RenderResult(QueryResult r)
        {
            using (var stream = new MemoryStream())
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartObject();
                w.WriteString("status", "ok");
                w.WriteBoolean("truncated", r.Truncated);
                w.WritePropertyName("columns");
                w.WriteStartArray();
                foreach (string c in r.Columns) w.WriteStringValue(c);
                w.WriteEndArray();
                w.WritePropertyName("rows");
                w.WriteStartArray();
                foreach (IReadOnlyList<string> row in r.Rows)
                {
                    w.WriteStartArray();
                    foreach (string cell in row) w.WriteStringValue(cell);
                    w.WriteEndArray();
                }
                w.WriteEndArray();
                w.WriteEndObject();
                w.Flush();
                // Flush has to happen before the stream is read, or buffered output would be
                // missing from the string.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Wraps plain text under a result property, whereas RenderResult and the confirmation
        /// payload are returned unwrapped.
        /// </summary>
        private static ToolResult Ok(string callId, string text)
            => new ToolResult(callId, JsonSerializer.Serialize(new { status = "ok", result = text }), false);

        /// <summary>
        /// Err is the only helper here that passes true as the third ToolResult argument.
        /// </summary>
        private static ToolResult Err(string callId, string message)
            => new ToolResult(callId, JsonSerializer.Serialize(new { status = "error", message }), true);

        /// <summary>
        /// Accepts a JSON integer or an integer-looking string, then clamps it into [min, max]; for
        /// example, "25" becomes 25. A missing property, empty or malformed JSON, a non-object
        /// root, or a non-integer such as 2.5 all give def.
        /// </summary>
        private static int GetInt(string? json, string prop, int def, int min, int max)
        {
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    using (JsonDocument doc = JsonDocument.Parse(json!))
                    {
                        if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(prop, out JsonElement v))
                        {
                            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int num))
                                return Math.Min(Math.Max(num, min), max);
                            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, Inv, out int num2))
                                return Math.Min(Math.Max(num2, min), max);
                        }
                    }
                }
                catch (JsonException) { }
            }
            return def;
        }

        /// <summary>
        /// Follows the same parsing rules as GetInt but does not clamp, and it returns null instead
        /// of a default so the caller can reject a missing id.
        /// </summary>
        private static long? GetLong(string? json, string prop)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json!))
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(prop, out JsonElement v))
                    {
                        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long num))
                            return num;
                        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), NumberStyles.Integer, Inv, out long num2))
                            return num2;
                    }
                }
            }
            catch (JsonException) { }
            return null;
        }

        /// <summary>
        /// Returns a value only when the property is a JSON string, so a numeric object_name or sql
        /// is treated as missing. Each call parses the whole JSON input again.
        /// </summary>
        private static string? GetString(string? json, string prop)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json!))
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty(prop, out JsonElement v) &&
                        v.ValueKind == JsonValueKind.String)
                        return v.GetString();
                }
            }
            catch (JsonException) { }
            return null;
        }

        /// <summary>
        /// Invariant culture keeps number formatting in the generated SQL and number parsing of
        /// string arguments independent of the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
