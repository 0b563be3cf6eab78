using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SqlSage.Contracts
{
    /// <summary>
    /// Handles a domain's tool invocations.
    /// </summary>
    public interface ISqlToolHandler
    {
        /// <summary>
        /// These definitions are offered to the model; InvokeAsync should accept each listed Name
        /// as ToolInvocation.ToolName.
        /// </summary>
        IReadOnlyList<ToolDefinition> GetToolDefinitions();

        /// <summary>
        /// Execute a tool invocation. Exceptions inside handlers
        /// should be captured and returned in ToolResult with IsError=true.
        /// </summary>
        Task<ToolResult> InvokeAsync(ToolInvocation invocation, CancellationToken ct);
    }
}
