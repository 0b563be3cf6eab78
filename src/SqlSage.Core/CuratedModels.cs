using System.Collections.Generic;
using SqlSage.Contracts;

namespace SqlSage.Core
{
    /// <summary>
    /// The models each provider offers before (or instead of) a live model list.
    /// </summary>
    public static class CuratedModels
    {
        /// <summary>
        /// Callers share these instances, so they must not be cast back to arrays and changed; each
        /// list only grows or shrinks here.
        /// </summary>
        public static readonly IReadOnlyList<ModelInfo> ClaudeCli = new[]
        {
            new ModelInfo("sonnet", "Claude Sonnet"),
        };

        public static readonly IReadOnlyList<ModelInfo> Codex = new[]
        {
            new ModelInfo("gpt-5.4-mini", "GPT-5.4 mini"),
        };

        public static readonly IReadOnlyList<ModelInfo> ByokAnthropic = new[]
        {
            new ModelInfo("claude-sonnet-5", "Claude Sonnet 5"),
            new ModelInfo("claude-sonnet-4-5", "Claude Sonnet 4.5"),
        };
    }
}
