/*
 * Names the directory attributes read elsewhere as shared static strings, and tells users from
 * groups either by a DirectoryEntry's schema class name or by masking the sAMAccountType value of
 * a SearchResult.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace SelraNia.Server.Utilities.DirectoryTools
{
    public sealed class PropertyNames
    {
        public PropertyNames() { }
        public static string AccountName = "sAMAccountName";
        public static string DisplayName = "displayName";
        public static string Title = "title";
        public static string Department = "department";
        public static string Mail = "mail";
        public static string ProxyAddresses = "proxyAddresses";
        public static string UserAccountControl = "userAccountControl";
        public static string Manager = "manager";
        public static string Employees = "DirectReports";
        public static string SubDomains = "company";
        public static string Delegates = "";
        public static string Member = "member";
        public static string MemberOf = "memberOf";
        public static string ObjectCategory = "objectCategory";
        public static string DisabledUser = "";
        /// <summary>
        /// Process-wide dictionary shared by every caller; it starts empty and nothing here fills
        /// it.
        /// </summary>
        public static Dictionary<String, String> ADProperties = new Dictionary<string, string>();
    }

    public sealed class ScemaNames
    {
        public const string User = "user";
        public const string Group = "group";
    }

    public class DirectoryHelper
    {
        /// <summary>
        /// Compares with string.Equals, which is ordinal and case-sensitive, so only the exact
        /// lower-case class name "user" matches; the group test below works the same way.
        /// </summary>
        public static Boolean IsEntryUser(DirectoryEntry entry)
        {
            return entry.SchemaClassName.Equals(ScemaNames.User);
        }
        public static Boolean IsEntryGroup(DirectoryEntry entry)
        {
            return entry.SchemaClassName.Equals(ScemaNames.Group);
        }
        /// <summary>
        /// Returns 0 when the result has no sAMAccountType value or its first value is not a boxed
        /// int, so callers cannot tell a missing attribute from a stored zero.
        /// </summary>
        public static Int32 GetsAMAccountType(SearchResult entry)
        {
            Int32 accType = 0;
            ResultPropertyValueCollection values = entry.Properties["sAMAccountType"];
            if (values.Count > 0 && values[0] is int)
            {
                accType = (int)values[0];
            }
            return accType;
        }
        [Obsolete("not working")]
        public static Boolean IsEntryUser(SearchResult entry)
        {
            // Passes only when every bit of the mask is set in the account type; a missing
            // attribute yields 0 and fails.
            return (GetsAMAccountType(entry) & 0x30000000) == 0x30000000; //805306368
        }
        [Obsolete("not working")]
        public static Boolean IsEntryGroup(SearchResult entry)
        {
            return (GetsAMAccountType(entry) & 0x10000000) == 0x10000000; //268435456
        }
    }


}
