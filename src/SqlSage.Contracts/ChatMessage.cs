/*
 * Immutable chat turn with a role, text and optional tool call id; a null text becomes an empty
 * string, so readers of Text never see null.
 */
namespace SqlSage.Contracts
{
    public enum ChatRole
    {
        System,
        User,
        Assistant,
        Tool
    }

    public sealed class ChatMessage
    {
        public ChatRole Role { get; }
        public string Text { get; }
        public string ToolCallId { get; }

        public ChatMessage(ChatRole role, string text, string toolCallId = null)
        {
            Role = role;
            Text = text ?? string.Empty;
            ToolCallId = toolCallId;
        }

        /// <summary>
        /// These shortcuts leave ToolCallId null; tool-role messages need the constructor.
        /// </summary>
        public static ChatMessage User(string text) => new ChatMessage(ChatRole.User, text);
        public static ChatMessage Assistant(string text) => new ChatMessage(ChatRole.Assistant, text);
        public static ChatMessage System(string text) => new ChatMessage(ChatRole.System, text);
    }
}
