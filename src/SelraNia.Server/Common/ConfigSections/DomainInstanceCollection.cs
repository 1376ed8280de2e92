/*
 * Configuration element collection that creates DomainInstanceElement items and keys each one by
 * its ID property, so the framework identifies entries by that ID.
 */
namespace SelraNia.Server.Common.ConfigSections
{
    public class DomainInstanceCollection : System.Configuration.ConfigurationElementCollection
    {
        protected override System.Configuration.ConfigurationElement CreateNewElement()
        {
            return new DomainInstanceElement();
        }

        protected override object GetElementKey(System.Configuration.ConfigurationElement element)
        {
            return ((DomainInstanceElement)element).ID;
        }
    }
}
