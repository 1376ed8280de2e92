/*
 * Holds a template's settings as plain properties, several of them as a typed object paired with a
 * JSON column. IsProcessManager is the only logic. It checks whether a principal's id appears in
 * the comma-separated ProcessManagers text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// A template (item type) as the WEBGetTemplates procedure returns it; the *JSON columns hold the parsed members' data.
	public class Template
	{
		public int AccessRight { get; set; }
		public bool Active { get; set; }
		public string AddRecipientsFromSubItems { get; set; }
		public bool AllowForward { get; set; }
		public bool AllowModifyCCList { get; set; }
		/// <summary>
		/// Each typed member and its JSON column, such as AllowModifyDate and AllowModifyDateJSON,
		/// are plain properties. Nothing in this class keeps a pair in step, so whoever changes one
		/// must update the other.
		/// </summary>
		public AllowModifyDate AllowModifyDate { get; set; }
		public string AllowModifyDateJSON { get; set; }
		public bool AllowReject { get; set; }
		public bool AllowSkipPendingApproval { get; set; }
		public ApprovalProcess ApprovalProcess { get; set; }
		public string ApprovalProcessJSON { get; set; }
		public AutoInsertion AutoInsertion { get; set; }
		public string AutoInsertionJSON { get; set; }
		public ClientFlags ClientFlags { get; set; }
		public string ClientFlagsJSON { get; set; }
		public string CloseToAllRecipients { get; set; }
		public long CreatedBy { get; set; }
		public string CreatedByName { get; set; }
		public string DefaultSubItemsRecipient { get; set; }
		public string Description { get; set; }
		public bool DisableSubItemsNotifications { get; set; }
		public int DocType { get; set; }
		public int Duration { get; set; }
		public string ExitPoints { get; set; }
		public SelraNia.Common.Types.OptionsFlags Flags { get; set; }
		public bool HasDescription { get; set; }
		public bool HasDueDate { get; set; }
		public bool IsCorrespondence { get; set; }
		public bool IsParentItem { get; set; }
		public bool IsQuickDoc { get; set; }
		public bool IsRecurrent { get; set; }
		public bool LinearProgress { get; set; }
		public string LockItemAtStatus { get; set; }
		public string Name { get; set; }
		public int OpenInEditMode { get; set; }
		public string ProcessManagers { get; set; }
		public long RecurrenceSubTypeID { get; set; }
		public bool RequireResponseOnComplete { get; set; }
		public List<Views.ConditionBase> Rules { get; set; }
		public string RulesJSON { get; set; }
		public bool SelfTask { get; set; }
		public string SplitBookmark { get; set; }
		public bool SplitToRecipients { get; set; }
		public int StateMachineID { get; set; }
		public int SubItemsFieldID { get; set; }
		public int TStamp { get; set; }
		public long TemplateID { get; set; }
		public int TemplateType { get; set; }
		public int ViewOrder { get; set; }
		public WorkFlowEngine Workflow { get; set; }
		public string WorkflowJSON { get; set; }
		public bool IsFavorite { get; set; }

		// ProcessManagers holds the ids of the template's process managers, comma separated.
		public bool IsProcessManager(PrincipalItem principal)
		{
			// A null principal or an empty manager list means the principal is not a manager.
			if (principal == null || string.IsNullOrEmpty(ProcessManagers))
			{
				return false;
			}
			// Example: ProcessManagers "12, 40,,7" and principal 40. The empty entry is dropped, "
			// 40" is trimmed and parsed, and the match returns true. Entries that are not numbers
			// are skipped rather than failing.
			foreach (string id in ProcessManagers.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				long principalID;
				if (long.TryParse(id.Trim(), out principalID) && principalID == principal.PrincipalID)
				{
					return true;
				}
			}
			return false;
		}
	}
}
