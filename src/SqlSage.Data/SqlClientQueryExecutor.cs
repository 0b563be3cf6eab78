/*
 * Runs a SQL text on a new SqlClient connection and returns the column names plus each row as
 * strings, capped at a row limit. A lock timeout is set on the session first, then the query is
 * read row by row until the reader ends or the cap is hit, which also sets the truncated flag. The
 * text itself is not inspected here.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using SqlSage.Contracts;

namespace SqlSage.Data
{
    /// <summary>
    /// Executes an already-validated read-only query and returns a tabular result.
    /// </summary>
    public sealed class SqlClientQueryExecutor : IQueryExecutor
    {
        public async Task<QueryResult> ExecuteReadOnlyAsync(
            ConnectionContext connection, string sql, int rowLimit, int timeoutSeconds, CancellationToken ct)
        {
            if (connection is null) throw new ArgumentNullException(nameof(connection));
            if (string.IsNullOrWhiteSpace(sql)) throw new ArgumentException("SQL is empty.", nameof(sql));
            // Zero or negative limits fall back to 200 rows and 30 seconds.
            if (rowLimit <= 0) rowLimit = 200;
            if (timeoutSeconds <= 0) timeoutSeconds = 30;

            var columns = new List<string>();
            var rows = new List<IReadOnlyList<string>>();
            bool truncated = false;

            using (var conn = new SqlConnection(connection.ConnectionString))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);

                // Bound client-driven waiting (isolation-level friendly alternative to NOLOCK).
                using (var guard = new SqlCommand("SET LOCK_TIMEOUT 5000;", conn))
                {
                    // The guard runs on the same connection because SET LOCK_TIMEOUT is a session
                    // setting; the query below then stops waiting on a lock after 5000 ms.
                    guard.CommandTimeout = timeoutSeconds;
                    await guard.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = timeoutSeconds })
                using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                        columns.Add(reader.GetName(i));

                    int count = 0;
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        // One row past the limit is read to detect more data. With rowLimit 200,
                        // the 201st Read succeeds, sets truncated, and is discarded.
                        if (count >= rowLimit) { truncated = true; break; }
                        var row = new string[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                            row[i] = reader.IsDBNull(i) ? "NULL" : Convert.ToString(reader.GetValue(i));
                        rows.Add(row);
                        count++;
                    }
                }
            }

            return new QueryResult(columns, rows, truncated, null);
        }
    }
}
