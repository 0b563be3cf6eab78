namespace SqlSage.Data
{
    /// <summary>Basic identity of the connected server.</summary>
    public sealed class ServerInfo
    {
        public ServerInfo(string productVersion, int? engineEdition, int? compatibilityLevel)
        {
            ProductVersion = productVersion;
            EngineEdition = engineEdition;
            CompatibilityLevel = compatibilityLevel;
        }

        public string ProductVersion { get; }
        public int? EngineEdition { get; }
        public int? CompatibilityLevel { get; }
    }
}
