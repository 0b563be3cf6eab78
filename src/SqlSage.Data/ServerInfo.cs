/*
 * Immutable holder for three server identity values that are set once in the constructor; the two
 * numeric values are nullable, so callers must handle their absence.
 */
namespace SqlSage.Data
{
    /// <summary>Basic identity of the connected server.</summary>
    public sealed class ServerInfo
    {
        public ServerInfo(string productVersion, int? engineEdition, int? productMajorVersion)
        {
            ProductVersion = productVersion;
            EngineEdition = engineEdition;
            ProductMajorVersion = productMajorVersion;
        }

        public string ProductVersion { get; }
        public int? EngineEdition { get; }
        public int? ProductMajorVersion { get; }
    }
}
