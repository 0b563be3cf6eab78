namespace SqlSage.Contracts
{
    /// <summary>
    /// Discriminated union of events produced by a streaming LLM turn.
    /// Callers stream these off ILlmGateway.StartTurnAsync.
    /// </summary>
    public abstract class TurnEvent
    {
        /// <summary>
        /// The private constructor limits subclasses to the nested types below, closing the union
        /// so callers can switch over all five.
        /// </summary>
        private TurnEvent() { }

        /// <summary>An incremental chunk of assistant prose.</summary>
        public sealed class TextDelta : TurnEvent
        {
            public string Text { get; }
            public TextDelta(string text) { Text = text ?? string.Empty; }
        }

        /// <summary>The model wants to invoke a tool.</summary>
        public sealed class ToolCallRequested : TurnEvent
        {
            public string CallId { get; }
            public string ToolName { get; }
            /// <summary>Raw JSON for the tool input.</summary>
            public string JsonInput { get; }
            public ToolCallRequested(string callId, string toolName, string jsonInput)
            {
                CallId = callId;
                ToolName = toolName;
                // Null input becomes "{}", matching ToolInvocation, so the call can be forwarded
                // without a null check.
                JsonInput = jsonInput ?? "{}";
            }
        }

        /// <summary>Token usage for this turn.</summary>
        public sealed class Usage : TurnEvent
        {
            public int InputTokens { get; }
            public int OutputTokens { get; }
            public int CacheReadTokens { get; }
            /// <summary>
            /// Cache reads default to zero for providers that report none.
            /// </summary>
            public Usage(int inputTokens, int outputTokens, int cacheReadTokens = 0)
            {
                InputTokens = inputTokens;
                OutputTokens = outputTokens;
                CacheReadTokens = cacheReadTokens;
            }
        }

        /// <summary>End of turn, with the provider's stop reason.</summary>
        public sealed class Completed : TurnEvent
        {
            public string StopReason { get; }
            /// <summary>
            /// Provider-specific text, not normalised, so it may be null.
            /// </summary>
            public Completed(string stopReason) { StopReason = stopReason; }
        }

        /// <summary>Terminal error from the gateway.</summary>
        public sealed class Failed : TurnEvent
        {
            public string Message { get; }
            /// <summary>
            /// Never null: a missing message becomes "unknown error".
            /// </summary>
            public Failed(string message) { Message = message ?? "unknown error"; }
        }
    }

    /// <summary>
    /// A request to the model: system prompt + user/assistant/tool messages + tools.
    /// </summary>
    public sealed class TurnRequest
    {
        public string SystemPrompt { get; set; }
        /// <summary>
        /// Settable with no defaults; Messages and Tools stay null unless assigned.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ChatMessage> Messages { get; set; }
        public System.Collections.Generic.IReadOnlyList<ToolDefinition> Tools { get; set; }
        public string Model { get; set; }
        public int MaxTokens { get; set; } = 4096;
    }
}
