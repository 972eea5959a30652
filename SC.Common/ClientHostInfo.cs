using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;

namespace SC.Common
{
    /// <summary>
    /// The IP and MAC address of the network interface the agent reports.
    /// </summary>
    public class NetworkInfo
    {
        public string IPAddress { get; set; } = string.Empty;

        public string MacAddress { get; set; } = string.Empty;

        /// <summary>
        /// The interface and the address reported, for its other settings; null when none.
        /// </summary>
        internal NetworkInterface Interface { get; set; }

        internal UnicastIPAddressInformation Address { get; set; }
    }

    /// <summary>
    /// Facts about this host and its user. A value that cannot be had is returned empty.
    /// </summary>
    public static class ClientHostInfo
    {
        /// <summary>
        /// The SID of the user this process runs for; empty where the platform has no SIDs.
        /// </summary>
        public static string GetUserSID()
        {
            try
            {
                SecurityIdentifier sid = WindowsIdentity.GetCurrent().User;
                return sid == null ? string.Empty : sid.Value;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The name of the user; "(null)" when there is none.
        /// </summary>
        public static string GetUserName()
        {
            string name = Environment.UserName;
            return string.IsNullOrEmpty(name) ? "(null)" : name;
        }

        public static string GetDomain()
        {
            return GetDomain(false);
        }

        /// <summary>
        /// The domain or workgroup name of this host.
        /// </summary>
        public static string GetDomain(bool throwOnError)
        {
            try
            {
                return Environment.UserDomainName;
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// The DNS domain this host belongs to; empty when it is in none.
        /// </summary>
        public static string GetDNSDomain(bool throwOnError)
        {
            try
            {
                string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                return domain == null || domain == "(none)" ? string.Empty : domain;
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
                return string.Empty;
            }
        }

        public static string GetHostName()
        {
            return Environment.MachineName;
        }

        public static bool IsInDomain()
        {
            return GetDNSDomain(false).Length > 0;
        }

        /// <summary>
        /// The first interface that is up with an IPv4 address, loopback only when there is no
        /// other.
        /// </summary>
        public static NetworkInfo GetNetworkInfo()
        {
            NetworkInfo info = new NetworkInfo();
            try
            {
                var candidates = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
                foreach (NetworkInterface candidate in candidates)
                {
                    UnicastIPAddressInformation address = candidate.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (address != null)
                    {
                        info.Interface = candidate;
                        info.Address = address;
                        info.IPAddress = address.Address.ToString();
                        info.MacAddress = string.Join("-", candidate.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to get the network information: {0}", ex);
            }
            return info;
        }
    }
}
