/*
 * Copies a notification-settings row into typed properties. AccountID becomes PrincipalID and
 * UserID stays UserID, both 0 when null. The three notify flags go through ToTriState, ScheduledTo
 * defaults to Entity.NULL_DATE and a null IsDirty reads as false.
 */
using System;
using System.Data;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>A principal's notification settings on an item (its ABDocSettings record: AccountID the principal's, UserID who acts for it, the principal itself in its own row).</summary>
	public class DocSetting
	{
		public DocSetting(DataRow row)
		{
			PrincipalID = row.IsNull("AccountID") ? 0 : Convert.ToInt64(row["AccountID"]);
			UserID = row.IsNull("UserID") ? 0 : Convert.ToInt64(row["UserID"]);
			NotifyModified = ToTriState(row["NotifyModified"]);
			NotifyClosed = ToTriState(row["NotifyClosed"]);
			NotifyClosedByOtherRecipients = ToTriState(row["NotifyClosedByOtherRecipients"]);
			NotifyTypes = row["NotifyTypes"] as string;
			ScheduledTo = row.IsNull("ScheduledTo") ? Entity.NULL_DATE : (DateTime)row["ScheduledTo"];
			IsDirty = !row.IsNull("IsDirty") && (bool)row["IsDirty"];
		}

		private static TriStateBool ToTriState(object value)
		{
			// Both null and DBNull map to TriStateBool.Null. Any other value is converted to an
			// int and cast straight to TriStateBool, with no check that it names a defined member.
			return value == null || value == DBNull.Value ? TriStateBool.Null : (TriStateBool)Convert.ToInt32(value);
		}

		public long PrincipalID { get; private set; }
		public long UserID { get; private set; }
		public TriStateBool NotifyModified { get; set; }
		public TriStateBool NotifyClosed { get; set; }
		public TriStateBool NotifyClosedByOtherRecipients { get; set; }
		public string NotifyTypes { get; set; }
		public DateTime ScheduledTo { get; set; }
		public bool IsDirty { get; set; }
	}
}
