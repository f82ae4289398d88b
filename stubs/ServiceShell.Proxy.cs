// Stand-in for the maker's Torritix.Obviria.ServiceShell.Proxy assembly: builds the proxy that the user set.
using System;
using Torritix.Obviria.Update;

namespace Torritix.Obviria.ServiceShell.Proxy
{
    public static class ProxySelector
    {
        /// <summary>
        /// Builds a proxy from a server setting such as "proxy.local:8080" or "http://proxy.local:8080".
        /// </summary>
        public static ProxyInfo CreateCustomProxy(string server)
        {
            return new ProxyInfo(new Uri(server.Contains("://") ? server : "http://" + server));
        }
    }
}
