/*
 * Holds the short description of an item together with who may see it and who it was sent to.
 * Rights are kept per principal as lists without duplicates: AddAccessRight fills them, and
 * HasRight and CanView query them. Recipient and viewer names are collected in order and joined
 * for display.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>Short description of an item (sub item lists), as the GetItemsBriefInfo procedure returns it.</summary>
	public class ItemBriefInfo
	{
		private readonly Dictionary<long, List<DocRightsEnum>> accessRights = new Dictionary<long, List<DocRightsEnum>>();
		private readonly List<string> recipients = new List<string>();
		private readonly List<string> viewers = new List<string>();

		public ItemBriefInfo(long itemID)
		{
			ItemID = itemID;
			// Unset due dates start as Entity.NULL_DATE, so Entity.IsNullDate reports them as
			// empty.
			DueDate = Entity.NULL_DATE;
			OriginalDueDate = Entity.NULL_DATE;
		}

		public long ItemID { get; private set; }
		public DocTypeEnum ItemType { get; set; }
		public int Timestamp { get; set; }
		public int DetailsTimestamp { get; set; }
		public DateTime CreatedOn { get; set; }
		public long OriginatorID { get; set; }
		public string Subject { get; set; }
		public string DescriptionText { get; set; }
		public string DescriptionHtml { get; set; }
		public string Reference { get; set; }
		public StatusEnum Status { get; set; }
		public long TypeID { get; set; }
		public string TypeName { get; set; }
		public DateTime DueDate { get; set; }
		public DateTime OriginalDueDate { get; set; }

		public string ItemName
		{
			get { return TypeName; }
		}

		/// <summary>True when the current session's account (or user) holds any right on the item.</summary>
		public bool CanView
		{
			get
			{
				CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
				// Any recorded right, whatever its kind, lets the session's account or user view
				// the item; no session means no view.
				return session != null && (accessRights.ContainsKey(session.AccountID) || accessRights.ContainsKey(session.UserID));
			}
		}

		public string RecipientsAsString
		{
			// Names join with a comma and space in the order added; duplicates are kept, and an
			// empty list gives an empty string.
			get { return string.Join(", ", recipients.ToArray()); }
		}

		public string ViewersAsString
		{
			get { return string.Join(", ", viewers.ToArray()); }
		}

		public void AddAccessRight(long principalID, DocRightsEnum right)
		{
			List<DocRightsEnum> rights;
			if (!accessRights.TryGetValue(principalID, out rights))
				accessRights[principalID] = rights = new List<DocRightsEnum>();
			// Adding the same right twice for a principal keeps one entry.
			if (!rights.Contains(right))
				rights.Add(right);
		}

		public bool HasRight(long principalID, DocRightsEnum right)
		{
			List<DocRightsEnum> rights;
			return accessRights.TryGetValue(principalID, out rights) && rights.Contains(right);
		}

		public void AddRecipient(string principalName)
		{
			recipients.Add(principalName);
		}

		public void AddViewer(string principalName)
		{
			viewers.Add(principalName);
		}
	}
}
