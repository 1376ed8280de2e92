/*
 * Maps an ABTemplates row for NPoco, keyed by TemplateID, which the database generates and NPoco
 * writes back after an insert. Most settings are plain bools and ints, while several columns
 * (Rules, Workflow, ApprovalProcess, ExitPoints, ProcessManagers and others) are held as raw
 * strings that this class does not parse.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABTemplates")]
	[PrimaryKey("TemplateID")]
	public class ABTemplate
	{
		public string AddRecipientsFromSubItems { get; set; }
		public bool AllowForward { get; set; }
		public bool AllowModifyCCList { get; set; }
		/// <summary>
		/// Unlike the other Allow flags, this one is a string and not a bool.
		/// </summary>
		public string AllowModifyDate { get; set; }
		public bool AllowReject { get; set; }
		public bool AllowSkipPendingApproval { get; set; }
		public string ApprovalProcess { get; set; }
		public string AutoInsertion { get; set; }
		public string ClientFlags { get; set; }
		public string CloseToAllRecipients { get; set; }
		public long CreatedBy { get; set; }
		public DateTime CreatedOn { get; set; }
		public string DefaultSubItemsRecipient { get; set; }
		public string Description { get; set; }
		public bool DisableSubItemsNotifications { get; set; }
		public bool Disabled { get; set; }
		public int DocType { get; set; }
		public int Duration { get; set; }
		public string ExitPoints { get; set; }
		public bool HasDescription { get; set; }
		public bool HasDueDate { get; set; }
		public bool IsCorrespondence { get; set; }
		public bool IsParentItem { get; set; }
		/// <summary>
		/// The only nullable bool in this class, so a NULL column stays null instead of reading as
		/// false.
		/// </summary>
		public bool? IsQuickDoc { get; set; }
		public bool IsRecurrent { get; set; }
		public bool IsRightToLeft { get; set; }
		public bool LinearProgress { get; set; }
		public string LockItemAtStatus { get; set; }
		public string Name { get; set; }
		public int OpenInEditMode { get; set; }
		public long OwnerID { get; set; }
		public string ProcessManagers { get; set; }
		/// <summary>
		/// This field and the other nullable ids and dates (StateMachineID, SubItemsFieldID,
		/// TaskTo) keep a NULL column as null instead of zero or a default date.
		/// </summary>
		public long? RecurrenceSubTypeID { get; set; }
		public bool RequireResponseOnComplete { get; set; }
		public string Rules { get; set; }
		public bool SelfTask { get; set; }
		public string SplitBookmark { get; set; }
		public bool SplitToRecipients { get; set; }
		public long? StateMachineID { get; set; }
		public long? SubItemsFieldID { get; set; }
		public int TStamp { get; set; }
		public string TaskCC { get; set; }
		public DateTime? TaskTo { get; set; }
		public long TemplateID { get; set; }
		public int TemplateType { get; set; }
		public int ViewOrder { get; set; }
		public string Workflow { get; set; }
	}
}
