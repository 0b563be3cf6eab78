using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SqlSage.Extension
{
    /// <summary>Saves each chat as JSON, one file a chat, under %LOCALAPPDATA%\SqlSage\Chats (or the given
    /// folder). Only the transcript and connection names are written: never keys.</summary>
    public sealed class SessionManager
    {
        private readonly string _folder;

        public SessionManager(string folder = null)
        {
            // Chats live in their own subfolder, so settings.json in the parent folder is never
            // picked up by the "*.json" scan.
            _folder = Path.Combine(folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SqlSage"), "Chats");
        }

        /// <summary>The saved chats, most recently used first; unreadable files are skipped.</summary>
        public IReadOnlyList<ChatSessionRecord> List()
        {
            if (!Directory.Exists(_folder)) return Array.Empty<ChatSessionRecord>();
            var records = new List<ChatSessionRecord>();
            foreach (string file in Directory.GetFiles(_folder, "*.json"))
            {
                try { records.Add(JsonSerializer.Deserialize<ChatSessionRecord>(File.ReadAllText(file))); }
                catch (Exception) { /* a damaged file doesn't hide the others */ }
            }
            // A file holding JSON null deserializes to null and is dropped here.
            return records.Where(r => r != null).OrderByDescending(r => r.LastUsedAt).ToList();
        }

        public void Save(ChatSessionRecord record)
        {
            Directory.CreateDirectory(_folder);
            // The file name is the record's Id, so saving the same chat again overwrites its file
            // instead of adding another.
            File.WriteAllText(Path.Combine(_folder, record.Id + ".json"), JsonSerializer.Serialize(record));
        }
    }
}
