// Stand-in for VSTO's Microsoft.VisualStudio.Tools.Applications.Runtime, which is not to be had here. The cached data of a
// document is kept, as VSTO does for Office Open XML files, in a custom XML part of the document (through DocumentFormat.OpenXml).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
	public sealed class CachedDataHostItemCollection : Collection<CachedDataHostItem>
	{
		internal CachedDataHostItemCollection()
		{
		}

		public CachedDataHostItem Add(string id)
		{
			CachedDataHostItem host = new CachedDataHostItem(id);
			Add(host);
			return host;
		}
	}
}
