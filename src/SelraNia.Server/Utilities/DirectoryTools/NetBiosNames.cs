/*
 * Finds the NetBIOS name of the domain that holds a distinguished name by reading the Partitions
 * container of the directory configuration. Each result is cached in a static dictionary keyed by
 * the DN's DC= suffix. ReadDomainName tries LDAP, then GC, then falls back to
 * Environment.UserDomainName.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Logic.PrincipalValidators;
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace SelraNia.Server.Utilities.DirectoryTools
{
    class NetBiosNames
    {
        static Dictionary<string, string> names = new Dictionary<string, string>();

        public static string ReadDomainName(string path)
        {
            string domainName = null;
            domainName = ReadDomainName(path, "LDAP");
            if (string.IsNullOrEmpty(domainName))
                domainName = ReadDomainName(path, "GC");
            if (string.IsNullOrEmpty(domainName))
                domainName = Environment.UserDomainName;
            return domainName;
        }

        /// <summary>
        /// Only a found name is cached. A failure, including a swallowed exception, leaves no
        /// entry, so the lookup runs again on the next call.
        /// </summary>
        public static string ReadDomainName(string path, string protocol)
        {
            string domainPath = ReadDomainPath(path);
            if (!names.ContainsKey(domainPath))
            {
                // The path is built from the AzManValidator domain name, not from the given DN,
                // and the port segment is filled only for "LDAPS".
                string ent = string.Format("{0}://{2}CN=Partitions,CN=Configuration,{1}", protocol, AzManValidator.GetDomainName(), protocol == "LDAPS" ? ":636/" : "");
                try
                {
                    using (DirectoryEntry node = new DirectoryEntry(ent))
                    {
                        foreach (DirectoryEntry tc in node.Children)
                        {
                            // A partition whose nCName equals the DC= suffix exactly, case
                            // included, supplies its nETBIOSName, and the first match ends the
                            // scan.
                            if (tc.Properties["nCName"].Value != null)
                            {
                                string value = tc.Properties["nCName"][0].ToString();
                                if (value.Equals(domainPath))
                                {
                                    names[domainPath] = tc.Properties["nETBIOSName"][0].ToString();
                                    break;
                                }
                            }
                        }
                        node.Close();
                    }
                }
                catch (Exception) {
                }
            }
            if (!names.ContainsKey(domainPath))
            {
                return null; //Default value 
            }

            return names[domainPath];
        }

        /// <summary>
        /// Returns the components from the first one starting with "DC=" to the end, so
        /// "CN=u,OU=x,DC=a,DC=b" gives "DC=a,DC=b". With no DC= component the result is an empty
        /// string. The match is case-sensitive and does not trim spaces after commas.
        /// </summary>
        public static string ReadDomainPath(string path)
        {
            string[] parts = path.Split(',');
            int min;
            for (min = 0; min < parts.Length; min++)
            {
                if (parts[min].StartsWith("DC="))
                    break;
            }

            string newDomain = string.Join(",", parts, min, parts.Length - min);
            return newDomain;
        }
    }
}
