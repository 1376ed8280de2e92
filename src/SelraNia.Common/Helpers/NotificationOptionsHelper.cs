using System;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Helpers
{
	/// <summary>
	/// Mail notification settings in the two forms clients know: older clients send the Notify* switches only,
	/// newer ones (VersionSupportsNewNotifications and up) the NotificationOptions flags.
	/// All switches off is the same as EmailNotificationOptionsEnum.DisableAll.
	/// </summary>
	public static class NotificationOptionsHelper
	{
		// The first client version with NotificationOptions (no version is named in the code; 7.0 is this project's choice).
		public static readonly Version VersionSupportsNewNotifications = new Version("7.0.0.0");

		/// <summary>The flags of a row an older client wrote; keepOptions keeps the flags the row holds already.</summary>
		public static EmailNotificationOptionsEnum ToNew(CSettingsDataSet.EmailNotificationRow row, bool keepOptions)
		{
			if (row == null)
			{
				return EmailNotificationOptionsEnum.None;
			}
			EmailNotificationOptionsEnum options = EmailNotificationOptionsEnum.None;
			if (keepOptions && !row.IsNotificationOptionsNull())
			{
				options = (EmailNotificationOptionsEnum)row.NotificationOptions;
			}
			if (AnySwitchOn(row))
			{
				options &= ~EmailNotificationOptionsEnum.DisableAll;
			}
			else
			{
				options |= EmailNotificationOptionsEnum.DisableAll;
			}
			return options;
		}

		/// <summary>Sets the switches an older client reads from the row's flags.</summary>
		public static void ToOld(ref CSettingsDataSet.EmailNotificationRow row)
		{
			if (row == null || row.IsNotificationOptionsNull())
			{
				return;
			}
			EmailNotificationOptionsEnum options = (EmailNotificationOptionsEnum)row.NotificationOptions;
			if ((options & EmailNotificationOptionsEnum.DisableAll) != 0)
			{
				row.NotifyNewItem = false;
				row.NotifyModified = false;
				row.NotifyClosed = false;
				row.NotifyClosedByOtherRecipient = false;
				row.NotifyRejected = false;
				row.NotifyReminder = false;
				row.NotifyDailySummary = false;
			}
		}

		private static bool AnySwitchOn(CSettingsDataSet.EmailNotificationRow row)
		{
			return (!row.IsNotifyNewItemNull() && row.NotifyNewItem)
				|| (!row.IsNotifyModifiedNull() && row.NotifyModified)
				|| (!row.IsNotifyClosedNull() && row.NotifyClosed)
				|| (!row.IsNotifyClosedByOtherRecipientNull() && row.NotifyClosedByOtherRecipient)
				|| (!row.IsNotifyRejectedNull() && row.NotifyRejected)
				|| (!row.IsNotifyReminderNull() && row.NotifyReminder)
				|| (!row.IsNotifyDailySummaryNull() && row.NotifyDailySummary);
		}
	}
}
