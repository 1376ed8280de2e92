// Stand-in for VSTO's Microsoft.VisualStudio.Tools.Applications.Runtime, which is not to be had here. The cached data of a
// document is kept, as VSTO does for Office Open XML files, in a custom XML part of the document (through DocumentFormat.OpenXml).
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
	public sealed class CachedDataItemCollection : Collection<CachedDataItem>
	{
		internal CachedDataItemCollection()
		{
		}

		// null when the document caches no member of that name, as in VSTO.
		public CachedDataItem this[string id]
		{
			get { return this.FirstOrDefault(i => i.Id == id); }
		}

		public CachedDataItem Add(string id)
		{
			CachedDataItem item = new CachedDataItem(id);
			Add(item);
			return item;
		}
	}
}
