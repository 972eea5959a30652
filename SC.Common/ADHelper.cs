/*
 * Turns a distinguished name into a DNS domain name or a domain-rooted OU path. Both are built
 * from Parts, which returns the values of one attribute type in the order they appear.
 */
using System;
using System.Linq;

namespace SC.Common
{
    /// <summary>
    /// Active Directory distinguished name helpers.
    /// </summary>
    public static class ADHelper
    {
        /// <summary>
        /// "CN=PC1,OU=Sales,OU=East,DC=corp,DC=com" gives "corp.com/East/Sales".
        /// </summary>
        public static string GetOUFullPathFromDN(string distinguishedName)
        {
            // A DN lists OUs innermost first, so reversing them puts the outermost unit next to
            // the domain.
            var units = Parts(distinguishedName, "OU").AsEnumerable().Reverse();
            return string.Join("/", new[] { ConvertDNToDnsName(distinguishedName) }.Concat(units));
        }

        /// <summary>
        /// "CN=PC1,CN=Computers,DC=corp,DC=com" gives "corp.com".
        /// </summary>
        public static string ConvertDNToDnsName(string distinguishedName)
        {
            return string.Join(".", Parts(distinguishedName, "DC"));
        }

        private static string[] Parts(string distinguishedName, string type)
        {
            // The type is matched ignoring case, but the '=' must follow it directly, so
            // "ou=Sales" counts and "OU =Sales" does not.
            return distinguishedName.Split(',')
                .Select(p => p.Trim())
                .Where(p => p.StartsWith(type + "=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring(type.Length + 1))
                .ToArray();
        }
    }
}
