namespace SelraNia.Common.Types
{
	/// <summary>Item types as the dashboard compares them with an item's DocType (an int).</summary>
	public static class DashboardDocTypeEnum
	{
		public const int Action = (int)DocTypeEnum.ActionItem;
	}
}
