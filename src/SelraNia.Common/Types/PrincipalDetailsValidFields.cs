/*
 * A long [Flags] mask for PrincipalDetails with 37 single bits, 0 through 36; All, as -1, sets all
 * 64. PrincipalDetailsMask repeats the Email and Name bits as constants.
 */
using System;

namespace SelraNia.Common.Types
{
	[Flags]
	public enum PrincipalDetailsValidFields : long
	{
		None = 0,
		Add = 1L << 0,
		AddActivityOnMail = 1L << 1,
		AllowChangeInheritFrom = 1L << 2,
		AmPm = 1L << 3,
		Authentication = 1L << 4,
		AutoRefresh = 1L << 5,
		CanInviteGuest = 1L << 6,
		CopyFromParent = 1L << 7,
		DateFormat = 1L << 8,
		DaysInRecycle = 1L << 9,
		Email = 1L << 10,
		Emails = 1L << 11,
		ExchangeAddress = 1L << 12,
		HideFutureTasks = 1L << 13,
		ImpersonatingPrincipalID = 1L << 14,
		InheritsFrom = 1L << 15,
		Interface = 1L << 16,
		LdapFailures = 1L << 17,
		LdapID = 1L << 18,
		LdapTStamp = 1L << 19,
		MailFormat = 1L << 20,
		MailNickname = 1L << 21,
		Name = 1L << 22,
		NotifyAsCC = 1L << 23,
		NotifyClosed = 1L << 24,
		NotifyClosedByRecipient = 1L << 25,
		NotifyModified = 1L << 26,
		NotifyNew = 1L << 27,
		NotifyTypes = 1L << 28,
		Owner = 1L << 29,
		PrincipalName = 1L << 30,
		PrivateReminderTaskCreatedByMe = 1L << 31,
		/// <summary>
		/// From here the bits lie past an int's 32. 1L &lt;&lt; 32 is 4294967296, while an int 1
		/// shifted by 32 would give 1 again and collide with Add, since C# takes int shift counts
		/// mod 32.
		/// </summary>
		PrivateReminderTaskIRecieve = 1L << 32,
		PublicReminderTaskCreatedByMe = 1L << 33,
		ShowFolders = 1L << 34,
		SynchedAt = 1L << 35,
		TimeLeadingZero = 1L << 36,
		All = -1L,
	}
}
