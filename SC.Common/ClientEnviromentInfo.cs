/*
 * Builds a snapshot of host name, DNS domain and OS, plus, on request, the IPv4 settings of the
 * interface that ClientHostInfo.GetNetworkInfo picks. The snapshot is turned into XML through
 * ParseObjectHelper so two snapshots can be compared as strings. Every string field is given a
 * non-null value, empty when unknown.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SC.Common
{
    /// <summary>
    /// A snapshot of the host's identity, network and operating system, compared between
    /// heartbeats through SerializeString.
    /// </summary>
    public class ClientEnviromentInfo
    {
        public string HostName { get; set; }
        public string Domain { get; set; }
        /// <summary>
        /// True when Domain is a DNS domain, false when the host is in a workgroup.
        /// </summary>
        public bool IsDomainOrWorkgroup { get; set; }
        public string DomainId { get; set; }
        public string MacAddress { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
        public string DefaultGateway { get; set; }
        public string PreferredDNS { get; set; }
        public string AlternateDNS { get; set; }
        public string OS { get; set; }
        public string ServicePack { get; set; }

        /// <summary>
        /// Reads the current values; the network fields only when withNetwork is set.
        /// </summary>
        public static ClientEnviromentInfo GetEnviromentInfo(bool withNetwork)
        {
            ClientEnviromentInfo info = new ClientEnviromentInfo
            {
                HostName = ClientHostInfo.GetHostName(),
                Domain = ClientHostInfo.GetDNSDomain(false),
                DomainId = string.Empty,
                MacAddress = string.Empty,
                IPAddress = string.Empty,
                SubnetMask = string.Empty,
                DefaultGateway = string.Empty,
                PreferredDNS = string.Empty,
                AlternateDNS = string.Empty,
                OS = SystemInfo.GetOSName(),
                ServicePack = Environment.OSVersion.ServicePack
            };
            // GetDNSDomain returns empty, never null, for a host in no DNS domain, so a workgroup
            // host gives false here.
            info.IsDomainOrWorkgroup = info.Domain.Length > 0;

            if (withNetwork)
            {
                // GetNetworkInfo logs its own failures and returns empty addresses with a null
                // Interface; the block below is then skipped, and gateway, DNS and mask stay
                // empty.
                NetworkInfo network = ClientHostInfo.GetNetworkInfo();
                info.IPAddress = network.IPAddress;
                info.MacAddress = network.MacAddress;
                // Fields are filled in order, so on a failure the ones set before it keep their
                // values and the rest stay empty.
                try
                {
                    if (network.Interface != null)
                    {
                        IPInterfaceProperties properties = network.Interface.GetIPProperties();
                        // Only IPv4 entries are taken, to match the IPv4 address GetNetworkInfo
                        // chose.
                        var gateway = properties.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                        info.DefaultGateway = gateway == null ? string.Empty : gateway.Address.ToString();
                        // These are the first two IPv4 DNS servers in the interface's order; with
                        // one server AlternateDNS stays empty, and a third server is ignored.
                        var dns = properties.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
                        info.PreferredDNS = dns.Length > 0 ? dns[0].ToString() : string.Empty;
                        info.AlternateDNS = dns.Length > 1 ? dns[1].ToString() : string.Empty;
                        // GetNetworkInfo sets Address together with Interface, so it is not null
                        // here.
                        info.SubnetMask = network.Address.IPv4Mask == null ? string.Empty : network.Address.IPv4Mask.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug("Could not read all network settings: {0}", ex.Message);
                }
            }
            return info;
        }

        public string SerializeString()
        {
            return ParseObjectHelper.XMLSerializeObject(this);
        }
    }

    public static class SystemInfo
    {
        public static string GetOSName()
        {
            return Environment.OSVersion.VersionString;
        }
    }
}
