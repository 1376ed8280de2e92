/*
 * Reads Active Directory settings once, when the type is first used. The static constructor binds
 * to RootDSE and keeps the value of the configured naming-context attribute as the domain name. It
 * also keeps the ADSI provider setting, which ExpandAdsiProvider uses to build directory paths for
 * callers such as DefaultPrincipalInfo. The instance constructor needs that domain name to be set.
 * It resolves and checks the authorization store file, then watches it for writes that set a dirty
 * flag.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Net;

using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Common.Helpers;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.Server.Data;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Resources;

namespace SelraNia.Server.Logic.PrincipalValidators
{
    public class AzManValidator
    {
        /// <summary>
        /// Stays null when the RootDSE lookup fails, because the exception below is only logged;
        /// every later instance construction then throws.
        /// </summary>
        static readonly string domainName;
        static readonly string adsiProvider;

        static AzManValidator() {
            //  ADSI requires a '/' after the port (based on examples I found online.)

            // Ref: MSDN > System.DirectoryServices > RootDSE
            // http://msdn.microsoft.com/en-us/library/ms684291(VS.85).aspx#RootDSE_Attributes

            string protocol = GlobalSettings.ServerSettings["SelraNia.ActiveDirectory"].AsString("RootProvider", "LDAP");
            string namingContext = GlobalSettings.ServerSettings["SelraNia.ActiveDirectory"].AsString("NamingContext", "defaultNamingContext");
            try
            {
                string dirpath = string.Format("{0}://{1}RootDSE", protocol == "LDAPS" ? "LDAP" : protocol, protocol == "LDAPS" ? ":636/" : "");
                DirectoryEntry rootDSE = new DirectoryEntry(dirpath);
                // Takes the first value of the attribute named by the NamingContext setting, which
                // defaults to "defaultNamingContext".
                domainName = rootDSE.Properties[namingContext][0].ToString();
            }
            catch (Exception ex) {
                Log.GetLog().Error("Failed to retrieve domain name from ActiveDirectory.", ex);
            }

            // This setting is separate from RootProvider and is read outside the try, so it is set
            // even when the domain lookup failed.
            adsiProvider = GlobalSettings.ServerSettings["SelraNia.ActiveDirectory"].AsString("AdsiProvider", "LDAP");
        }

        private sealed class PropertyNames
        {
            public const string DefaultNamingContext = "defaultNamingContext";
            public const string DisplayName = "displayName";
            public const string Mail = "mail";
            public const string ProxyAddresses = "proxyAddresses";
            public const string Title = "title";
            public const string Department = "department";
            public const string MsExchHomeServerName = "msExchHomeServerName";
            public const string MailNickname = "mailNickname";
            public const string ObjectSid = "objectSid";
            public const string DistinguishedName = "distinguishedName";
            public const string ObjectClass = "objectClass";
            public const string MsExchMailboxSecurityDescriptor = "msExchMailboxSecurityDescriptor";
            public const string UserAccountControl = "userAccountControl";
            public const string AccountName = "sAMAccountName";
        }

        object syncRoot = new object();

        private string azManPath;
        private const string APP_NAME = "SelraNia";
        private FileSystemWatcher watch;
        private bool storeIsDirty;

        public AzManValidator() {
            // Throws when no domain name was read, or when the host name equals the domain name.
            if (string.IsNullOrEmpty(domainName) || Dns.GetHostName().Equals(domainName)) {
                throw new Exception("Current host is not a member of NT domain.");
            }

            azManPath = GlobalSettings.ServerSettings["SelraNia.UserImport"]["AzManPath"];
            if (string.IsNullOrEmpty(azManPath)) {
                azManPath = "Authorization.xml";
            }
            // A bare file name such as the default "Authorization.xml" is joined to the
            // PhysicalAppPath context parameter; a path containing a separator is kept as given.
            if (azManPath.IndexOf(Path.DirectorySeparatorChar) == -1) {
                azManPath = Path.Combine(HttpContextUtils.GetParameterFromContextParams<string>("PhysicalAppPath", ""), azManPath);
            }

            if (!File.Exists(azManPath))
                throw new FileNotFoundException("Authorization store not found.", azManPath);

            // The watcher is given the directory and the exact file name, so only this file's
            // events are raised.
            string dir = Path.GetDirectoryName(azManPath);
            string file = Path.GetFileName(azManPath);

            // Watch the file to ensure we always have up-to-date authorization data            
            watch = new FileSystemWatcher(dir, file);
            watch.Changed += new FileSystemEventHandler(watch_Changed);
            // Only last-write changes raise Changed.
            watch.NotifyFilter = NotifyFilters.LastWrite;
            watch.EnableRaisingEvents = true;

            // The prefix is added only after File.Exists and the watcher setup, which both need
            // the plain file path.
            azManPath = "msxml://" + azManPath;
        }

        public static string GetDomainName() {
            return domainName;
        }

        public static string ExpandAdsiProvider(string query)
        {
            const string FORMAT = "{0}://{2}{3}{1}";            
            string protocol = adsiProvider == "LDAPS" ? "LDAP" : adsiProvider;
            string port = adsiProvider == "LDAPS" ? ":636" : "";
            
            string path = string.Format(FORMAT , protocol, query, port, (!string.IsNullOrEmpty(query) && !string.IsNullOrEmpty(port) ? "/" : ""));
            Log.GetLog().DebugFormat("ExpandAdsiProvider return path = {0}", path);
            return path;
        }

        /// <summary>
        /// Runs on the watcher's thread and only records that the store file was written.
        /// </summary>
        private void watch_Changed(object sender, FileSystemEventArgs e)
        {
            storeIsDirty = true;
        }
    }
}
