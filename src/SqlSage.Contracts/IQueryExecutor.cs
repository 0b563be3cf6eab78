using System.Threading;
using System.Threading.Tasks;

namespace SqlSage.Contracts
{
    /// <summary>
    /// Executes read-only queries and returns structured, size-capped results.
    /// </summary>
    public interface IQueryExecutor
    {
        /// <summary>
        /// rowLimit caps the rows returned and timeoutSeconds bounds execution; both are applied by
        /// the implementation.
        /// </summary>
        Task<QueryResult> ExecuteReadOnlyAsync(
            ConnectionContext connection,
            string sql,
            int rowLimit,
            int timeoutSeconds,
            CancellationToken ct);
    }
}
