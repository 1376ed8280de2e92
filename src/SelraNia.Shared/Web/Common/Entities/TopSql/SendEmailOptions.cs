using System;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	// How DocLogic.SendItemByEmail sends an item: ActLog also mails the item's activity log,
	// RemoteUser sends it to recipients outside the system.
	[Flags]
	public enum SendEmailOptions
	{
		None = 0,
		ActLog = 1,
		RemoteUser = 2,
	}
}
