/*
 * Static helpers for server identity, computer name checks and HMAC-SHA256 hashing.
 */
using PriraTor.AuthorityServer.Contracts.Models;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SolsaVan
{
    public static class CommonFunctions
    {
        /// <summary>
        /// Accepts 1 to 15 letters, digits or hyphens, with no hyphen first or last: a and pc-01
        /// match, while -pc and any 16-character name do not.
        /// </summary>
        private static readonly Regex COMPUTER_NAME_PATTERN = new Regex("^[A-Za-z0-9]([A-Za-z0-9-]{0,13}[A-Za-z0-9])?$", RegexOptions.Compiled);

        public static ServerInfo GetServerInfo()
        {
            return new ServerInfo
                   {
                       ServerName = GetServerNameWithDomain(),
                       Version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
                   };
        }

        public static string GetServerNameWithDomain()
        {
            string domain_name = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string host_name = Dns.GetHostName();
            // Adds the domain only when the host name does not already end with it, ignoring case:
            // srv1 with corp.local gives srv1.corp.local, while SRV1.CORP.LOCAL stays as it is.
            if (!string.IsNullOrEmpty(domain_name) && !host_name.EndsWith("." + domain_name, StringComparison.OrdinalIgnoreCase))
            {
                host_name += "." + domain_name;
            }
            return host_name;
        }

        public static bool IsValidComputerName(string computer_name)
        {
            return computer_name != null && COMPUTER_NAME_PATTERN.IsMatch(computer_name);
        }

        public static string CalculateHmacHash(string message, string key)
        {
            // A null key or message is treated as empty; both are UTF-8 encoded, and the 32-byte
            // digest comes back as a 44-character Base64 string.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? "")))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message ?? "")));
            }
        }
    }
}
