using System.Threading;
using System.Threading.Tasks;

namespace SqlSage.Contracts
{
    /// <summary>
    /// Fetches schema info. Returns a pre-formatted
    /// text block suitable for insertion into an LLM prompt.
    /// </summary>
    public interface ISchemaReader
    {
        /// <summary>
        /// Both methods return prompt-ready text, not structured data, so callers can insert the
        /// result verbatim.
        /// </summary>
        Task<string> ListTablesAsync(ConnectionContext connection, CancellationToken ct);
        Task<string> DescribeObjectAsync(ConnectionContext connection, string schemaQualifiedName, CancellationToken ct);
    }
}
