// Stand-in for VSTO's Microsoft.VisualStudio.Tools.Applications.Runtime, which is not to be had here. The cached data of a
// document is kept, as VSTO does for Office Open XML files, in a custom XML part of the document (through DocumentFormat.OpenXml).
using System.Xml.Linq;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
	public sealed class CachedData
	{
		internal CachedData()
		{
			HostItems = new CachedDataHostItemCollection();
		}

		public CachedDataHostItemCollection HostItems { get; private set; }

		internal void Load(XDocument xml)
		{
			foreach (XElement hostElement in xml.Root.Elements(ServerDocument.Ns + "HostItem"))
			{
				CachedDataHostItem host = HostItems.Add((string)hostElement.Attribute("id"));
				foreach (XElement itemElement in hostElement.Elements(ServerDocument.Ns + "Item"))
				{
					host.CachedData.Add((string)itemElement.Attribute("id")).Xml = itemElement.Value;
				}
			}
		}

		internal XDocument ToXml()
		{
			XElement root = new XElement(ServerDocument.Ns + "CachedData");
			foreach (CachedDataHostItem host in HostItems)
			{
				XElement hostElement = new XElement(ServerDocument.Ns + "HostItem", new XAttribute("id", host.Id ?? ""));
				foreach (CachedDataItem item in host.CachedData)
				{
					hostElement.Add(new XElement(ServerDocument.Ns + "Item", new XAttribute("id", item.Id), item.Xml ?? ""));
				}
				root.Add(hostElement);
			}
			return new XDocument(root);
		}
	}
}
