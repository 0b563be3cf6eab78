/*
 * Immutable result of a read-only query: column names, rows of string cells, a truncation flag and
 * an optional row estimate.
 */
using System.Collections.Generic;

namespace SqlSage.Contracts
{
    /// <summary>
    /// Read-only query outcome.
    /// </summary>
    public sealed class QueryResult
    {
        public IReadOnlyList<string> Columns { get; }
        public IReadOnlyList<IReadOnlyList<string>> Rows { get; }
        public bool Truncated { get; }
        /// <summary>
        /// Nullable, so a result may carry no estimate.
        /// </summary>
        public long? TotalRowsApprox { get; }

        /// <summary>
        /// Arguments are stored as given, with no null checks.
        /// </summary>
        public QueryResult(
            IReadOnlyList<string> columns,
            IReadOnlyList<IReadOnlyList<string>> rows,
            bool truncated,
            long? totalRowsApprox)
        {
            Columns = columns;
            Rows = rows;
            Truncated = truncated;
            TotalRowsApprox = totalRowsApprox;
        }
    }
}
