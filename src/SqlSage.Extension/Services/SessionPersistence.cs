using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlSage.Extension
{
    /// <summary>One chat message to persist. Pure data object — DTO shared by UI and persistence.
    /// Persists the transcript only; NEVER keys or credentials.</summary>
    public sealed class PersistedMessage
    {
        public SqlSage.Contracts.ChatRole Role { get; set; }
        public string Text { get; set; }
        public string ToolCallId { get; set; }
    }

    /// <summary>Persisted chat-session metadata + transcript only — NEVER keys/credentials.</summary>
    public sealed class ChatSessionRecord
    {
        /// <summary>
        /// The default is a 32-character hex GUID with no dashes. Deserialized JSON that has an Id
        /// replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; }
        /// <summary>
        /// Both defaults are read from the UTC clock separately, so they can differ by a few ticks.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime LastUsedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Starts as an empty list, but a JSON null for Messages would set it to null.
        /// </summary>
        public List<PersistedMessage> Messages { get; set; } = new List<PersistedMessage>();
        public string ConnectionServer { get; set; }
        public string ConnectionDatabase { get; set; }
        public string ConnectionUser { get; set; }
    }
}
