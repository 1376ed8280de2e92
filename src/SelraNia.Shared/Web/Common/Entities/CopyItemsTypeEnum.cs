namespace SelraNia.Shared.Web.Common.Entities
{
	public enum CopyItemsTypeEnum
	{
		// None 0: a view with no copy type is stored as 0, and SaveView copies only when the type isn't None.
		None = 0,
		/// <summary>
		/// CopyAll is the only value besides None, so it is the only value that makes SaveView
		/// copy.
		/// </summary>
		CopyAll = 1,
	}
}
