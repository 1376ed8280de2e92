namespace SelraNia.Common.Types
{
	/// <summary>Whether an item is split into one item per recipient.</summary>
	public enum SplitItem
	{
		None = 0,
		NONE = None,
		No = None,
		NoSplit = None,
		Yes,
		Multi,
		ItemToRecipients,
		Child,
		Document,
		WithoutFolders,
		/// <summary>The item is itself one of the items a split created.</summary>
		SplitItem
	}
}
