using System.Configuration;
using System.Web.Services.Protocols;

namespace DALRITRO.WseBase
{
    /// <summary>
    /// Base of the classes that talk to the management server through a web service proxy.
    /// </summary>
    public abstract class AppBase
    {
        /// <summary>
        /// Points the proxy at host, or at the configured remoteHost setting when host is null.
        /// </summary>
        protected void ConfigureProxy(WebClientProtocol proxy, string host)
        {
            proxy.Url = host ?? ConfigurationManager.AppSettings["remoteHost"];
        }
    }
}
