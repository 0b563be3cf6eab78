/*
 * Keeps the selected provider id and one model id per provider in a single JSON file, loaded once
 * in the constructor and rewritten in full on every change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SqlSage.Extension.Providers
{
    /// <summary>Remembers the chosen provider and each provider's chosen model across restarts
    /// (settings.json under %LOCALAPPDATA%\SqlSage, or the given folder).</summary>
    public sealed class ProviderSettingsStore
    {
        private readonly string _path;
        private readonly Settings _settings;

        public ProviderSettingsStore(string folder = null)
        {
            folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SqlSage");
            _path = Path.Combine(folder, "settings.json");
            // Any read or parse failure leaves the store empty; a file holding just null also
            // deserializes to null, which the next line replaces with fresh settings.
            try { _settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_path)); }
            catch (Exception) { /* none saved yet, or unreadable: start over */ }
            _settings = _settings ?? new Settings();
        }

        public string SelectedProviderId
        {
            get => _settings.SelectedProviderId;
            set { _settings.SelectedProviderId = value; Save(); }
        }

        /// <summary>
        /// A null provider id, or one never set, gives null, so callers fall back to a default.
        /// </summary>
        public string GetModel(string providerId) =>
            providerId != null && _settings.Models.TryGetValue(providerId, out string model) ? model : null;

        public void SetModel(string providerId, string modelId)
        {
            _settings.Models[providerId] = modelId;
            Save();
        }

        private void Save()
        {
            // Creates the folder on first save, since the constructor never does.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonSerializer.Serialize(_settings));
        }

        private sealed class Settings
        {
            public string SelectedProviderId { get; set; }
            public Dictionary<string, string> Models { get; set; } = new Dictionary<string, string>();
        }
    }
}
