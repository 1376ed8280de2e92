namespace SelraNia.Server.Common.ConfigSections
{
    ///<summary>Defines the structure of the configuration section which holds collection of domains configuration data</summary>
    public class DomainsConfigurationSection : System.Configuration.ConfigurationSection
    {
        /// <summary>
        /// An empty name with IsDefaultCollection lets elements sit directly inside the section
        /// with no wrapping collection tag.
        /// </summary>
        [System.Configuration.ConfigurationProperty("", IsRequired = false, IsDefaultCollection = true)]
        public DomainInstanceCollection Instances
        {
            get { return (DomainInstanceCollection)base[""]; }
            set { base[""] = value; }
        }
    }
}
