/*
 * A user's settings: formats, language, notification and reminder options, delegates, work week,
 * and the layouts of the right and left tables.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class SettingsItem
	{
		public string DateFormat { get; set; }
		public int DefaultOptionFlags { get; set; }
		public int DocumentsNotificationOptions { get; set; }
		public string Language { get; set; }
		public string LeftTableJSON { get; set; }
		public List<DelegateItem> MyDelegates { get; set; }
		public int NotificationOptions { get; set; }
		public long PrincipalID { get; set; }
		public int PrivateRemiderRecipient { get; set; }
		public int PrivateReminderFrom { get; set; }
		public int PublicReminderFrom { get; set; }
		public string RightTable { get; set; }
		public string RightTableJSON { get; set; }
		public string Signature { get; set; }
		public bool UseNewUi { get; set; }
		public WorkWeek WorkWeek { get; set; }
		public string LeftTable { get; set; }

		// The tables' layouts come from ABDashboardSettings' RightTable and LeftTable columns; the client reads them as *JSON.
		public void Deserialize()
		{
			// A JSON form that is already set wins; otherwise the raw column text is copied over
			// as is, so an empty RightTableJSON takes RightTable.
			if (string.IsNullOrEmpty(RightTableJSON))
			{
				RightTableJSON = RightTable;
			}
			if (string.IsNullOrEmpty(LeftTableJSON))
			{
				LeftTableJSON = LeftTable;
			}
			// After Deserialize, MyDelegates and WorkWeek are never null, so callers can use them
			// without checks.
			if (MyDelegates == null)
			{
				MyDelegates = new List<DelegateItem>();
			}
			if (WorkWeek == null)
			{
				// A missing work week defaults to WorkDays "Sun-Thu"; every other WorkWeek member
				// keeps its default.
				WorkWeek = new WorkWeek { WorkDays = "Sun-Thu" };
			}
		}
	}
}
