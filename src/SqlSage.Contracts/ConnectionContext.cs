/*
 * Immutable holder for connection details, stored exactly as passed without validation.
 */
namespace SqlSage.Contracts
{
    /// <summary>
    /// A live SQL Server connection target.
    /// </summary>
    public sealed class ConnectionContext
    {
        public string Server { get; }
        public string Database { get; }
        public string UserId { get; }
        /// <summary>
        /// Kept separately from Server, Database and UserId; nothing here checks that they match.
        /// </summary>
        public string ConnectionString { get; }

        public ConnectionContext(string server, string database, string userId, string connectionString)
        {
            Server = server;
            Database = database;
            UserId = userId;
            ConnectionString = connectionString;
        }
    }
}
