namespace SelraNia.Shared.Web.Common.Entities
{
	/// <summary>An item's rights (AccessRight): CreateNewItem gives the sender Owner and the TO list Read; the SQL and item.Rights hold 1 for the sender, 2 for TO.</summary>
	public enum DocRightEnum
	{
		/// <summary>
		/// Only 1 and 2 are named; other numbers still cast to this enum, just without a name.
		/// </summary>
		Owner = 1,
		Read = 2,
	}
}
