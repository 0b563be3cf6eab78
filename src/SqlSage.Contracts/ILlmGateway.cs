using System.Collections.Generic;
using System.Threading;

namespace SqlSage.Contracts
{
    /// <summary>
    /// A turn-based LLM client. Implementations target a specific provider.
    /// The orchestrator drives the loop: call StartTurnAsync with current messages,
    /// stream events, inject tool results, call again until the model emits Completed.
    /// </summary>
    public interface ILlmGateway
    {
        /// <summary>Provider identifier (e.g. "anthropic"). Used for config + logging.</summary>
        string ChannelId { get; }

        /// <summary>True when the channel has credentials configured and is ready to serve requests.</summary>
        bool IsAvailable { get; }

        /// <summary>
        /// Send a turn and stream its events. The caller is responsible for
        /// cancelling via ct; implementations should respect the token.
        /// </summary>
        IAsyncEnumerable<TurnEvent> StartTurnAsync(TurnRequest request, CancellationToken ct);
    }
}
