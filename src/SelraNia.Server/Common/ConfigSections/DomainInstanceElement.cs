/*
 * Describes one domain instance as a configuration element, mapping each required attribute onto a
 * typed property that reads and writes the element's own value store.
 */
using System;
using System.Configuration;


namespace SelraNia.Server.Common.ConfigSections
{
    public class DomainInstanceElement : ConfigurationElement
    {

        /// <summary>
        /// ID is the collection key; the getter runs long.Parse on the stored text, so a
        /// non-numeric value throws when read.
        /// </summary>
        [ConfigurationProperty("ID", IsKey = true, IsRequired = true)]
        public long ID { get { return long.Parse(this["ID"].ToString()); } set { this["ID"] = value; } }

        /// <summary>
        /// Only "true" in any letter case reads as true; "1" or "yes" read as false, and IsActive
        /// below follows the same rule.
        /// </summary>
        [ConfigurationProperty("IsDefault", IsKey = false, IsRequired = true)]
        public bool IsDefault { get { return string.Equals(this["IsDefault"].ToString(), "true", StringComparison.OrdinalIgnoreCase); } set { this["IsDefault"] = value; } }

        [ConfigurationProperty("IsActive", IsKey = false, IsRequired = true)]
        public bool IsActive { get { return string.Equals(this["IsActive"].ToString(), "true", StringComparison.OrdinalIgnoreCase); } set { this["IsActive"] = value; } }

        /// <summary>
        /// The string properties return the stored value's ToString() as is, with no trimming or
        /// checking.
        /// </summary>
        [ConfigurationProperty("DisplayName", IsKey = false, IsRequired = true)]
        public string DisplayName { get { return this["DisplayName"].ToString(); } set { this["DisplayName"] = value; } }

        [ConfigurationProperty("Name", IsKey = false, IsRequired = true)]
        public string Name { get { return this["Name"].ToString(); } set { this["Name"] = value; } }

        [ConfigurationProperty("DBName", IsKey = false, IsRequired = true)]
        public string DBName { get { return this["DBName"].ToString(); } set { this["DBName"] = value; } }

        [ConfigurationProperty("DomainPath", IsKey = false, IsRequired = true)]
        public string DomainPath { get { return this["DomainPath"].ToString(); } set { this["DomainPath"] = value; } }

    }
}
