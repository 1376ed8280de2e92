using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SelraNia.Common.AutoUpdate
{
    /// <summary>
    /// The details of an update package, read from the SetupInfo.xml file inside the package:
    /// a root element whose child elements (or attributes) give the package's name, version, description, ...
    /// </summary>
    public class SetupInfo
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Name
        {
            get { return GetValue("Name") ?? GetValue("ProductName"); }
        }

        public Version Version
        {
            get
            {
                Version version;
                string value = GetValue("Version") ?? GetValue("ProductVersion");
                return value != null && Version.TryParse(value.Trim(), out version) ? version : null;
            }
        }

        public string Description
        {
            get { return GetValue("Description"); }
        }

        /// <summary>Every value of the file, by element (or attribute) name.</summary>
        public IDictionary<string, string> Values
        {
            get { return m_values; }
        }

        public string GetValue(string name)
        {
            string value;
            return m_values.TryGetValue(name, out value) ? value : null;
        }

        public static SetupInfo FromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                throw new ArgumentException("The setup info is empty.", "xml");
            }

            XElement root = XDocument.Parse(xml).Root;
            var info = new SetupInfo();

            foreach (XAttribute attribute in root.Attributes())
            {
                info.m_values[attribute.Name.LocalName] = attribute.Value;
            }

            foreach (XElement element in root.Elements())
            {
                if (!element.HasElements)
                {
                    info.m_values[element.Name.LocalName] = element.Value.Trim();
                }
            }

            return info;
        }
    }
}
