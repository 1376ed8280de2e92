// Stand-in for VSTO's Microsoft.VisualStudio.Tools.Applications.Runtime, which is not to be had here. The cached data of a
// document is kept, as VSTO does for Office Open XML files, in a custom XML part of the document (through DocumentFormat.OpenXml).
namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
	public sealed class CachedDataHostItem
	{
		internal CachedDataHostItem(string id)
		{
			Id = id;
			CachedData = new CachedDataItemCollection();
		}

		public string Id { get; private set; }

		public CachedDataItemCollection CachedData { get; private set; }
	}
}
