/*
 * Wraps a TemplateDataSet and exposes the template row's columns as typed properties, each read
 * through the base Get with its own default. The child tables (fields, field defaults, rights,
 * attachment links) are read again on every access, skipping deleted rows, so edits still pending
 * in the data set show up at once. Principal lists are parsed from separated ID text, while the
 * Properties text is parsed once and kept. Rights are combined by OR-ing the AccessRight bits of
 * every row that matches the principal or its groups, and HasRight then tests the requested bits
 * against that sum.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;
using TemplatePractice = SelraNia.Shared.Web.Common.Entities.TemplatePractice;

namespace SelraNia.Common.Entities
{
	/// <summary>A template (item type): the ABTemplates record with its fields, field defaults, rights and attachments.</summary>
	public class Template : Entity
	{
		/// <summary>
		/// Holds the parsed Properties column after the first read; nothing in this class clears
		/// it, so a later change to that column does not reach this instance.
		/// </summary>
		private SettingsCollection properties;

		public Template(TemplateDataSet data) : base(data)
		{
		}

		protected TemplateDataSet TemplateData
		{
			get { return (TemplateDataSet)Data; }
		}

		public long TemplateID { get { return EntityID; } }
		public string Name { get { return Get("Name", string.Empty); } set { Set("Name", value); } }
		public string Description { get { return Get("Description", (string)null); } set { Set("Description", value); } }
		public DocTypeEnum DocType { get { return Get("DocType", default(DocTypeEnum)); } set { Set("DocType", value); } }
		public long OwnerID { get { return Get("OwnerID", 0L); } set { Set("OwnerID", value); } }
		public bool Disabled { get { return Get("Disabled", false); } set { Set("Disabled", value); } }
		public DocFlags Flags { get { return Get("Flags", default(DocFlags)); } set { Set("Flags", value); } }
		public long StateMachineID { get { return Get("StateMachineID", 0L); } set { Set("StateMachineID", value); } }
		public string CreatorForm { get { return Get("CreatorForm", (string)null); } set { Set("CreatorForm", value); } }
		public string RecipientForm { get { return Get("RecipientForm", (string)null); } set { Set("RecipientForm", value); } }
		public bool IsRightToLeft { get { return Get("IsRightToLeft", false); } set { Set("IsRightToLeft", value); } }
		public string DefaultSubject { get { return Get("DefaultSubject", (string)null); } set { Set("DefaultSubject", value); } }
		public string DefaultDescription { get { return Get("DefaultDescription", (string)null); } set { Set("DefaultDescription", value); } }
		public bool HasDueDate { get { return Get("HasDueDate", false); } set { Set("HasDueDate", value); } }
		/// <summary>
		/// HasDescription, AllowReject, AllowForward and AllowModifyCCList are read with a default
		/// of true; the other flags default to false.
		/// </summary>
		public bool HasDescription { get { return Get("HasDescription", true); } set { Set("HasDescription", value); } }
		public int DefaultDuration { get { return Get("DefaultDuration", 0); } set { Set("DefaultDuration", value); } }
		public bool AllowReject { get { return Get("AllowReject", true); } set { Set("AllowReject", value); } }
		public bool AllowSkipPendingApproval { get { return Get("AllowSkipPendingApproval", false); } set { Set("AllowSkipPendingApproval", value); } }
		public bool AllowForward { get { return Get("AllowForward", true); } set { Set("AllowForward", value); } }
		public bool AllowModifyCCList { get { return Get("AllowModifyCCList", true); } set { Set("AllowModifyCCList", value); } }
		public bool MeetingTemplate { get { return Get("MeetingTemplate", false); } set { Set("MeetingTemplate", value); } }
		public bool RequireResponseOnComplete { get { return Get("RequireResponseOnComplete", false); } set { Set("RequireResponseOnComplete", value); } }
		public bool IsParentItem { get { return Get("IsParentItem", false); } set { Set("IsParentItem", value); } }
		public bool IsCorrespondence { get { return Get("IsCorrespondence", false); } set { Set("IsCorrespondence", value); } }
		public bool IsRecurrent { get { return Get("IsRecurrent", false); } set { Set("IsRecurrent", value); } }
		public DateTime RecurrenceRunTime { get { return Get("RecurrenceRunTime", NULL_DATE); } set { Set("RecurrenceRunTime", value); } }
		public int RecurrenceDuration { get { return Get("RecurrenceDuration", 0); } set { Set("RecurrenceDuration", value); } }
		public long RecurrenceSubTypeID { get { return Get("RecurrenceSubTypeID", 0L); } set { Set("RecurrenceSubTypeID", value); } }
		public string SplitBookmark { get { return Get("SplitBookmark", string.Empty); } set { Set("SplitBookmark", value); } }

		/// <summary>A template without a state machine follows the full built-in life cycle.</summary>
		public bool FullLifeCycle
		{
			get { return StateMachineID == 0; }
		}

		/// <summary>
		/// Each of these lists re-parses its column and returns a new array on every call.
		/// </summary>
		public long[] TaskTo { get { return GetIDs("TaskTo"); } }
		public long[] TaskCC { get { return GetIDs("TaskCC"); } }
		public long[] DecisionTo { get { return GetIDs("DecisionTo"); } }
		public long[] DecisionCC { get { return GetIDs("DecisionCC"); } }
		public long[] MeetingParticipants { get { return GetIDs("MeetingParticipants"); } }
		public long[] MeetingAbsents { get { return GetIDs("MeetingAbsents"); } }
		public long[] MeetingDistribution { get { return GetIDs("MeetingDistribution"); } }

		/// <summary>Principal lists are stored as comma separated IDs.</summary>
		private long[] GetIDs(string column)
		{
			string value = Get(column, (string)null);
			if (string.IsNullOrEmpty(value))
				return new long[0];
			List<long> ids = new List<long>();
			// Commas and semicolons both separate IDs. For example, "12, 15;;abc, 7" gives [12,
			// 15, 7]: the empty entry is removed, the spaces are trimmed, and "abc" fails TryParse
			// and is dropped without error. Duplicate IDs are kept.
			foreach (string part in value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				long id;
				if (long.TryParse(part.Trim(), out id))
					ids.Add(id);
			}
			return ids.ToArray();
		}

		public SettingsCollection Properties
		{
			get
			{
				if (properties == null)
				{
					string xml = Get("Properties", (string)null);
					// A null or empty column gives an empty collection, so the SettingsCollection
					// parser is never handed an empty string.
					properties = string.IsNullOrEmpty(xml) ? new SettingsCollection() : new SettingsCollection(xml);
				}
				return properties;
			}
		}

		public TemplateFieldsCollection Fields
		{
			get
			{
				// Builds a new collection on every access, so each FieldByID call rebuilds and
				// sorts the whole list. Callers that look up many fields should keep one result.
				TemplateFieldsCollection fields = new TemplateFieldsCollection();
				if (TemplateData != null)
					foreach (DataRow row in TemplateData.ABTemplateFields.Rows)
						if (row.RowState != DataRowState.Deleted)
							fields.Add(new TemplateField(row));
				// List.Sort is not stable, so fields that share a SortIndex may come out in any
				// order.
				fields.Sort((a, b) => a.SortIndex.CompareTo(b.SortIndex));
				return fields;
			}
		}

		public TemplateField FieldByID(long fieldID)
		{
			return Fields.Find(f => f.FieldID == fieldID);
		}

		public TemplateField TemplateFieldByID(long fieldID)
		{
			return FieldByID(fieldID);
		}

		public List<TemplateFieldDefaults> FieldsDefaults
		{
			get
			{
				List<TemplateFieldDefaults> defaults = new List<TemplateFieldDefaults>();
				if (TemplateData != null)
					foreach (DataRow row in TemplateData.ABFieldsDefaults.Rows)
						if (row.RowState != DataRowState.Deleted)
							defaults.Add(new TemplateFieldDefaults(row));
				return defaults;
			}
		}

		/// <summary>The template's best practices: none read, no known table keeps them (only the Add/UpdateTemplatePractice procedures are known).</summary>
		public List<TemplatePractice> GetBestPractice()
		{
			return new List<TemplatePractice>();
		}

		public List<Attachment> Attachments
		{
			get
			{
				// Without a data set the template has no attachments, and the result is an empty
				// list.
				if (TemplateData == null)
					return new List<Attachment>();
				// Only the attachment IDs of link rows that are not deleted are passed to the
				// cache.
				return AttachmentCache.GetAttachments(TemplateData.ABTemplateAttachments.Where(r => r.RowState != DataRowState.Deleted).Select(r => r.AttachID).ToArray());
			}
		}

		/// <summary>The rights the principal holds on the template, directly or (unless directOnly) through its groups.</summary>
		public TemplateAccessRightsEnum GetAccessRight(Principal principal, bool directOnly = false)
		{
			// Stays 0, which means no rights, when there is no principal or no data set.
			int granted = 0;
			if (principal == null || TemplateData == null)
				return (TemplateAccessRightsEnum)granted;
			List<long> principals = new List<long> { principal.EntityID };
			if (!directOnly)
				principals.AddRange(principal.GetContainingGroups(true, false));
			foreach (TemplateDataSet.ABTemplateRightsRow row in TemplateData.ABTemplateRights)
				if (row.RowState != DataRowState.Deleted && principals.Contains(row.PrincipalID))
					granted |= row.AccessRight;
			return (TemplateAccessRightsEnum)granted;
		}

		public TemplateAccessRightsEnum GetAccessRight(long principalID)
		{
			// If the cache lookup gives null, GetAccessRight returns no rights.
			return GetAccessRight(PrincipalCache.GetPrincipal(principalID));
		}

		/// <summary>
		/// True when the principal holds the right; the owner holds every right, and with includeAllGroup
		/// a right given to the all group counts for everyone.
		/// </summary>
		public bool HasRight(Principal principal, TemplateAccessRightsEnum right, bool includeAllGroup = true)
		{
			if (principal == null)
				return false;
			// The owner is accepted before any rights rows are read.
			if (principal.EntityID == OwnerID)
				return true;
			int wanted = Convert.ToInt32(right);
			int granted = Convert.ToInt32(GetAccessRight(principal));
			if (includeAllGroup && TemplateData != null)
			{
				// The all group's row is found by its key (this template, AllGroupID) and added
				// whether or not it was among the groups GetAccessRight gathered.
				TemplateDataSet.ABTemplateRightsRow all = TemplateData.ABTemplateRights.FindByTemplateIDPrincipalID(EntityID, Group.AllGroupID);
				if (all != null)
					granted |= all.AccessRight;
			}
			// Every requested bit must be held. For example, wanted 6 against granted 5 gives 5 &
			// 6 = 4, which is not 6, so the result is false. A wanted value of 0 always passes.
			return (granted & wanted) == wanted;
		}
	}
}
