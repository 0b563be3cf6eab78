namespace SqlSage.Contracts
{
    /// <summary>
    /// A tool call requested by the model, as surfaced to the orchestrator.
    /// JsonInput is the raw JSON object the model produced for the tool's parameters.
    /// </summary>
    public sealed class ToolInvocation
    {
        public string CallId { get; }
        public string ToolName { get; }
        public string JsonInput { get; }

        public ToolInvocation(string callId, string toolName, string jsonInput)
        {
            CallId = callId;
            ToolName = toolName;
            // Null input becomes an empty JSON object, so handlers always get parseable text.
            JsonInput = jsonInput ?? "{}";
        }
    }

    /// <summary>
    /// The orchestrator's response to a tool call, injected into the next model turn.
    /// </summary>
    public sealed class ToolResult
    {
        public string CallId { get; }
        public string JsonOutput { get; }
        /// <summary>
        /// Handlers report failures through IsError rather than throwing.
        /// </summary>
        public bool IsError { get; }

        /// <summary>
        /// callId must match the ToolInvocation.CallId being answered; null output becomes "{}".
        /// </summary>
        public ToolResult(string callId, string jsonOutput, bool isError = false)
        {
            CallId = callId;
            JsonOutput = jsonOutput ?? "{}";
            IsError = isError;
        }
    }
}
