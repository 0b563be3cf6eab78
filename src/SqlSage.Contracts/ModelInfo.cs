namespace SqlSage.Contracts
{
    /// <summary>
    /// One selectable model as surfaced by a provider. Id is sent to the provider on
    /// every request; DisplayName is what the user sees in UI lists. A friendly Description
    /// is optional and may be null.
    /// </summary>
    public sealed class ModelInfo
    {
        public string Id { get; }
        public string DisplayName { get; }
        public string Description { get; }

        public ModelInfo(string id, string displayName, string description = null)
        {
            Id = id;
            // A null or empty displayName falls back to id; new ModelInfo("m1", "") shows "m1".
            DisplayName = string.IsNullOrEmpty(displayName) ? id : displayName;
            Description = description;
        }
    }
}
