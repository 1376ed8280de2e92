// Stand-in for VSTO's Microsoft.VisualStudio.Tools.Applications.Runtime, which is not to be had here. The cached data of a
// document is kept, as VSTO does for Office Open XML files, in a custom XML part of the document (through DocumentFormat.OpenXml).
namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
	public sealed class CachedDataItem
	{
		internal CachedDataItem(string id)
		{
			Id = id;
		}

		public string Id { get; private set; }

		public string Xml { get; set; }
	}
}
