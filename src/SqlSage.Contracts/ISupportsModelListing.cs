using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SqlSage.Contracts
{
    /// <summary>
    /// Optional capability for gateways that can report which models they're currently ready to
    /// serve (not just which are hardcoded).
    /// </summary>
    public interface ISupportsModelListing
    {
        /// <summary>
        /// Each returned ModelInfo.Id is a value TurnRequest.Model can carry for this gateway.
        /// </summary>
        Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct);
    }
}
