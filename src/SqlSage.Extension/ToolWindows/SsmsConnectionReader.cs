/*
 * Turns the connection of the active SSMS query window into a ConnectionContext holding the
 * server, database, a display actor and a connection string. TryReadActiveConnection reads the UI
 * connection info, ReadDatabase takes the database from the advanced options, and
 * BuildConnectionString assembles the string. A missing server or any thrown exception gives null.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.VisualStudio.Shell;
using SqlSage.Contracts;

namespace SqlSage.Extension
{
    internal static class SsmsConnectionReader
    {
        private const string DatabaseKey = "DATABASE";
        private const string EncryptKey = "ENCRYPT_CONNECTION";
        private const string TrustServerCertificateKey = "TRUST_SERVER_CERTIFICATE";
        /// <summary>
        /// An AuthenticationType equal to this value is treated as a SQL login. Every other value
        /// falls back to integrated security.
        /// </summary>
        private const int SqlServerAuth = 1;

        public static ConnectionContext TryReadActiveConnection()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryReadActiveConnection));
            try
            {
                var info = ServiceCache.ScriptFactory?.CurrentlyActiveWndConnectionInfo;
                var ui = info?.UIConnectionInfo;
                if (ui == null || string.IsNullOrWhiteSpace(ui.ServerName))
                    return null;

                var server = ui.ServerName.Trim();
                var database = ReadDatabase(ui);

                var sqlAuth = ui.AuthenticationType == SqlServerAuth;
                var user = ui.UserName;
                // The actor is the login name when one is set. Otherwise it is a placeholder for a
                // SQL login without a name, or else the current OS user name.
                var actor = !string.IsNullOrWhiteSpace(user) ? user : (sqlAuth ? "(sql login)" : Environment.UserName);

                // Encrypted and certificate-checked unless the SSMS connection itself turned either off.
                var encrypt = !string.Equals(ui.AdvancedOptions?[EncryptKey], "False", StringComparison.OrdinalIgnoreCase);
                // Trust is turned on only by an explicit "True" (case-insensitive), so a missing
                // option leaves it false.
                var trustServerCertificate = string.Equals(ui.AdvancedOptions?[TrustServerCertificateKey], "True", StringComparison.OrdinalIgnoreCase);

                var connectionString = BuildConnectionString(server, database, sqlAuth, user, ui.Password, encrypt, trustServerCertificate);
                // A missing database becomes an empty string in the context, while the connection
                // string leaves out Database.
                return new ConnectionContext(server, database ?? string.Empty, actor, connectionString);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadDatabase(Microsoft.SqlServer.Management.Smo.RegSvrEnum.UIConnectionInfo uci)
        {
            var options = uci.AdvancedOptions;
            if (options == null)
                return null;

            var database = options[DatabaseKey];
            if (string.IsNullOrWhiteSpace(database))
            {
                // If the exact key gives nothing, the keys are scanned case-insensitively and the
                // first match is used.
                foreach (string key in options.AllKeys)
                {
                    if (key != null && key.Equals(DatabaseKey, StringComparison.OrdinalIgnoreCase))
                    {
                        database = options[key];
                        break;
                    }
                }
            }

            return string.IsNullOrWhiteSpace(database) ? null : database.Trim();
        }

        private static string BuildConnectionString(string server, string database, bool sqlAuth, string user, string password,
            bool encrypt, bool trustServerCertificate)
        {
            var sb = new StringBuilder();
            sb.Append("Server=").Append(server).Append(';');
            if (!string.IsNullOrWhiteSpace(database))
                sb.Append("Database=").Append(database).Append(';');
            // SQL authentication with a blank user name also falls back to integrated security.
            if (sqlAuth && !string.IsNullOrWhiteSpace(user))
            {
                sb.Append("User ID=").Append(user).Append(";Integrated Security=false;");
                // Only the password goes through AppendKeyValuePair, which quotes the value when
                // needed so that characters such as ';' or quotes stay inside it.
                DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", password ?? string.Empty);
                sb.Append(';');
            }
            else
                sb.Append("Integrated Security=true;");
            // Example: server srv, database db1, SQL login u with password p, encrypt on and trust
            // off give Server=srv;Database=db1;User ID=u;Integrated
            // Security=false;Password=p;TrustServerCertificate=false;Encrypt=true;
            sb.Append("TrustServerCertificate=").Append(trustServerCertificate ? "true" : "false")
              .Append(";Encrypt=").Append(encrypt ? "true" : "false").Append(';');
            return sb.ToString();
        }
    }
}
