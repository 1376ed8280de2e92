/*
 * Holds the values of a principal change next to a PrincipalDetailsValidFields mask. The mask is
 * stored in the Mask inherited from DetailsBase, and DetailsMask exposes it under its own name.
 * The properties only store: several settings such as AutoRefresh, DaysInRecycle and DateFormat
 * are strings, Emails is a string array, and NotifyTypes is an array of longs. Nothing here sets a
 * mask bit when a property is assigned, so a caller fills the value and sets the matching bit as
 * two separate steps.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>Changes to a principal: only the fields whose bit DetailsMask holds are applied.</summary>
	[Serializable]
	public class PrincipalDetails : DetailsBase<PrincipalDetailsValidFields>
	{
		public bool AddActivityOnMail { get; set; }
		public bool AllowChangeInheritFrom { get; set; }
		public string AmPm { get; set; }
		public string Authentication { get; set; }
		public string AutoRefresh { get; set; }
		public bool CanInviteGuest { get; set; }
		public string CopyFromParent { get; set; }
		public string DateFormat { get; set; }
		public string DaysInRecycle { get; set; }
		public string[] Emails { get; set; }
		public string ExchangeAddress { get; set; }
		public bool HideFutureTasks { get; set; }
		public long InheritsFrom { get; set; }
		public UserInterfaceEnum Interface { get; set; }
		public string LdapFailures { get; set; }
		public long LdapID { get; set; }
		public string LdapTStamp { get; set; }
		public MailFormatEnum MailFormat { get; set; }
		public string MailNickname { get; set; }
		public string Name { get; set; }
		public bool NotifyAsCC { get; set; }
		public bool NotifyClosed { get; set; }
		public bool NotifyClosedByOtherRecipient { get; set; }
		public bool NotifyModified { get; set; }
		public bool NotifyNew { get; set; }
		public long[] NotifyTypes { get; set; }
		public long Owner { get; set; }
		public string PrivateReminderTaskCreatedByMe { get; set; }
		public string PrivateReminderTaskIRecieve { get; set; }
		public string PublicReminderTaskCreatedByMe { get; set; }
		public bool ShowFolders { get; set; }
		public string SynchedAt { get; set; }
		public string TimeLeadingZero { get; set; }

		/// <summary>
		/// Same storage as the inherited Mask, so assigning replaces the whole mask. Join bits with
		/// | before setting, e.g. PrincipalDetailsValidFields.Name |
		/// PrincipalDetailsValidFields.Emails.
		/// </summary>
		public PrincipalDetailsValidFields DetailsMask
		{
			get { return Mask; }
			set { Mask = value; }
		}
	}
}
