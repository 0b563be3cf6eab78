// Compile-time stand-in for SSMS's own assemblies (SqlWorkbench.Interfaces, Microsoft.SqlServer.RegSvrEnum),
// which no package serves: only the members SsmsConnectionReader uses. It never holds a connection, so
// outside SSMS the reader finds none. A build given SsmsInstallDir references SSMS's real assemblies instead.
using System.Collections.Specialized;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;

namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
    public static class ServiceCache
    {
        public static IScriptFactory ScriptFactory { get; set; }
    }

    public interface IScriptFactory
    {
        CurrentlyActiveWndConnectionInfo CurrentlyActiveWndConnectionInfo { get; }
    }

    public sealed class CurrentlyActiveWndConnectionInfo
    {
        public UIConnectionInfo UIConnectionInfo { get; set; }
    }
}

namespace Microsoft.SqlServer.Management.Smo.RegSvrEnum
{
    public sealed class UIConnectionInfo
    {
        public string ServerName { get; set; }
        public int AuthenticationType { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public NameValueCollection AdvancedOptions { get; } = new NameValueCollection();
    }
}
