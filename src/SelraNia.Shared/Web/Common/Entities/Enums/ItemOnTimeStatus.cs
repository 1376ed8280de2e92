namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// An item's OnTimeStatus (an int) by the DashboardOnTimeStatusEnum codes: a closed item is done within its target.
	public static class ItemOnTimeStatus
	{
		/// <summary>
		/// These consts are copied into callers at build time. Item.ReCalc writes OnTimeStatus as a
		/// plain 1 or 0.
		/// </summary>
		public const int Late = (int)DashboardOnTimeStatusEnum.Late;
		public const int Close = (int)DashboardOnTimeStatusEnum.DoneWithinTarget;
	}
}
