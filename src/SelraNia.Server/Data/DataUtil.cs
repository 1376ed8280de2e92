/*
 * Builds the client-side typed DataSets for docs, templates, user settings, searches and reports
 * from server entities, and holds helpers that turn values into DataSet cells. Rows that reference
 * a principal go through getUsersRow, which adds an ID-only row to that dataset's users or
 * principals table. PopulateUsers then fills names, emails and timestamps for all collected IDs in
 * one batched cache lookup, so it must run after every step that adds such rows. Many steps read
 * the thread's CommonSessionInfo, so the output depends on the current account, delegate and
 * client version. ResolveUsers goes the other way: it maps negative temporary user IDs, keyed by
 * email, to real principals and rewrites every child column that references the user table.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;

using NPoco;
using System.IO;
using System.Collections.Specialized;
using SelraNia.Common;
using SelraNia.Common.Logging;
using SelraNia.Common.Entities;
using Activity = SelraNia.Common.Entities.Activity;
using SelraNia.Common.Config;
using SelraNia.Common.Types;
using SelraNia.Common.Helpers;
using SelraNia.Common.Utilities;
using SelraNia.Common.ServerAvailability;
using SelraNia.Common.DataSets;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Search;
using SelraNia.Server.Logic;
using SelraNia.Server.License;
using SelraNia.Server.Logic.AccessControl;
using SelraNia.Server.AdminConsole;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Entities.Base;
using System.Web;
using Field = SelraNia.Common.Entities.Field;
using User = SelraNia.Common.Entities.User;
using LookupValue = SelraNia.Common.Entities.LookupValue;
using Template = SelraNia.Common.Entities.Template;
using Attachment = SelraNia.Common.Entities.Attachment;
using FieldRight = SelraNia.Common.Entities.FieldRight;

namespace SelraNia.Server.Data
{
	/// <summary>
	/// Static helper class with no per-instance state; its only stored state is the static readonly
	/// constants and versions below.
	/// </summary>
	public class DataUtil
	{
		#region Constants

		/// <summary>
		/// GetDBArray joins element strings with this tab and does no escaping, so a tab inside an
		/// element is read back as a separator.
		/// </summary>
		public const string DbArraySeparator = "\t";
		/// <summary>
		/// Lower bound for VerifyDate, which is exclusive: a date equal to this value is also
		/// rejected.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public static readonly DateTime MinSqlDate = new DateTime(1753, 1, 1);
		/// <summary>
		/// Upper bound for VerifyDate, which is exclusive and set to midnight, so any time on the
		/// last day of this date is rejected too.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public static readonly DateTime MaxSqlDate = new DateTime(9999, 12, 31);
        /// <summary>
        /// AddActivities ignores the paging arguments for clients older than this version and sends
        /// every activity.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly Version versionSupportsActivitiesLimit = new Version(6, 3, 0, 0);

        /// <summary>
        /// addEmailNotifications sends the delegate-specific notification options only to delegates
        /// whose client is at least this version.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly Version versionSupportsDelegateNotifications = new Version(6, 6, 0, 0);
		
		/// <summary>
		/// addFieldsDefaults fills the FieldsDefaults table only for clients at or above this
		/// version.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly Version versionSupportsFieldsDefaults = new Version(8, 1, 0, 0);
	    #endregion

		#region CDocDataSet
	    /// <summary>
	    /// Single-doc form with ApplyPermissioms, so a doc the caller cannot view produces null.
	    /// </summary>
	    public static CDocDataSet ConvertToClientDocDataSet(Doc doc)
	    {
	        return ConvertToClientDocDataSet(doc, ClientDataSetOptions.ApplyPermissioms);
        }

	    public static CDocDataSet ConvertToClientDocDataSet(Doc doc, ClientDataSetOptions options)
	    {
	        CDocDataSet[] ret = ConvertToClientDocDataSet(Entity.CreateList(doc), options);
	        // The list overload drops docs that fail the view check, so an empty array is turned
	        // into null here instead of an index error.
	        if (ret!=null && ret.Length>0)
	        {
	            return ret[0];
	        }
	        return null;
	    }

	    /// <summary>
	    /// Same as the single-doc form above, but the caller sets where the activity page starts
	    /// and how many activities it holds.
	    /// </summary>
	    public static CDocDataSet ConvertToClientDocDataSet(Doc doc, ClientDataSetOptions options, long lastActivityID, int activityCount)
	    {
	        CDocDataSet[] ret = ConvertToClientDocDataSet(Entity.CreateList(doc), options, lastActivityID, activityCount);
	        if (ret != null && ret.Length > 0)
	        {
	            return ret[0];
	        }
	        return null;
	    }

	    public static CDocDataSet[] ConvertToClientDocDataSet(List<Doc> docs)
	    {
	        return ConvertToClientDocDataSet(docs, ClientDataSetOptions.ApplyPermissioms);
        }

        /// <summary>
        /// long.MaxValue matches the value AddActivities substitutes for its Int64.MinValue marker,
        /// and the count comes from the TopDisplayedActivities setting, which defaults to -1.
        /// </summary>
        public static CDocDataSet[] ConvertToClientDocDataSet(List<Doc> docs, ClientDataSetOptions options)
        {
	        long lastActivityID = long.MaxValue;
	        int activityCount = GetTopDisplayedActivities();
	        return ConvertToClientDocDataSet(docs, options, lastActivityID, activityCount);
        }

	    /// <summary>
	    /// Builds one CDocDataSet per doc that passes the view check, so the result can be shorter
	    /// than the input and its indices need not match it. The steps run in a fixed order:
	    /// details, attachments, attachment permissions, activities, rights, parents, optional
	    /// children, then PopulateUsers, then custom fields. Each step's time is logged under
	    /// DebugFlags.ClientData.
	    /// </summary>
	    public static CDocDataSet[] ConvertToClientDocDataSet(List<Doc> docs, ClientDataSetOptions options, long lastActivityID, int activityCount)
		{
			// Unless WithoutRefreshDocs is set, docs may be swapped for fresh copies after the
			// delegate's first access is recorded, and the rest of the method works on those
			// copies.
			bool withoutRefreshDocs = (options & ClientDataSetOptions.WithoutRefreshDocs) != 0;
			List<Doc> docsToConvert = docs;
			if (!withoutRefreshDocs)
				docsToConvert = EnsureDocsAccessedByDelegate(docs);
			bool applyPermissioms = ((options & ClientDataSetOptions.ApplyPermissioms) != 0);				
			bool ignoreSubitems = (options & ClientDataSetOptions.IgnoreSubitems) != 0;			
			bool formatUserActivities = (options & ClientDataSetOptions.FormatUserActivities) != 0;			
			bool responseOnly = (options & ClientDataSetOptions.UserActivitiesOnly) != 0;
			bool ensureResponse = (options & ClientDataSetOptions.EnsureUserActivities) != 0;

			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

			List<CDocDataSet> newDocsList = new List<CDocDataSet>();
			// One stopwatch is reused. It is reset before each step starts, so every log line
			// shows only that step's milliseconds.
			var watch = new System.Diagnostics.Stopwatch();
			foreach (Doc doc in docsToConvert)
			{
				ServerDebug.Log(DebugFlags.ClientData, "DataUtil.ConvertToClientDocDataSet: item #{0} -> {1}.", ((Doc)doc).EntityID, DateTime.Now.ToLongTimeString());
				CDocDataSet newDoc;
				// With ApplyPermissioms cleared, every doc is converted whatever its CanViewDoc
				// value.
				if (!applyPermissioms || doc.CanViewDoc)
				{
					newDoc = new CDocDataSet();
					watch.Start();
					AddDocDetails(doc, newDoc, true);
					watch.Stop();
					ServerDebug.Log(DebugFlags.ClientData, "DataUtil.AddDocDetails: took {0} ms.", watch.ElapsedMilliseconds);
					watch.Reset();
					watch.Start();
					AddAttachments(doc, newDoc);
					watch.Stop();
					ServerDebug.Log(DebugFlags.ClientData, "DataUtil.AddAttachments: took {0} ms.", watch.ElapsedMilliseconds);
					watch.Reset();
					watch.Start();
					AddAttachmentPermissions(doc, newDoc);
					watch.Stop();
					ServerDebug.Log(DebugFlags.ClientData, "DataUtil.AddAttachmentPermissions: took {0} ms.", watch.ElapsedMilliseconds);
					watch.Reset();
					watch.Start();
					AddActivities(doc, newDoc, lastActivityID, activityCount, formatUserActivities, responseOnly, ensureResponse);
					watch.Stop();
					ServerDebug.Log(DebugFlags.ClientData, "DataUtil.AddActivities: took {0} ms.", watch.ElapsedMilliseconds);
					watch.Reset();
					watch.Start();
					AddRights(doc, newDoc);
					watch.Stop();					
					ServerDebug.Log(DebugFlags.ClientData, "DataUtil.AddRights: took {0} ms.", watch.ElapsedMilliseconds);
					watch.Reset();
					watch.Start();
					AddParents(doc, newDoc);
					watch.Stop();
					ServerDebug.Log(DebugFlags.ClientData, "DataUtil.AddParents: took {0} ms.", watch.ElapsedMilliseconds);
					if (!ignoreSubitems)
					{
						watch.Reset();
						watch.Start();
						AddChildren(doc, newDoc);
						watch.Stop();
						ServerDebug.Log(DebugFlags.ClientData, "DataUtil.AddChildren: took {0} ms.", watch.ElapsedMilliseconds);
					}

					watch.Reset();
					watch.Start();
					// Must stay after every step that calls getUsersRow, because those steps add
					// only ID rows with DBNull names and emails.
					PopulateUsers(newDoc.Users);
					watch.Stop();
					ServerDebug.Log(DebugFlags.ClientData, "DataUtil.PopulateUsers: took {0} ms.", watch.ElapsedMilliseconds);
					watch.Reset();
					watch.Start();
					// Runs after AddAttachments because ActionFile custom fields turn attachment
					// IDs into names by looking them up in newDoc.Attachments.
					AddCustomFields(doc, newDoc);
					watch.Stop();
					ServerDebug.Log(DebugFlags.ClientData, "DataUtil.AddCustomFields: took {0} ms.", watch.ElapsedMilliseconds);

					// Makes sure the session account is in Users even when no row references it.
					// The row is added fully filled here because PopulateUsers has already run,
					// and only a principal that casts to User is added.
					if (newDoc.Users.FindByPrincipalID(session.AccountID) == null)
					{
						var acct = PrincipalCache.GetPrincipal(session.AccountID) as SelraNia.Common.Entities.User;
						if (acct != null)
							newDoc.Users.AddUsersRow(session.AccountID, acct.Timestamp, acct.PrincipalName, (int)acct.PrincipalType, acct.JobTitle, acct.Department, acct.EmailPrimary);
					}
					// The TopDisplayedActivities setting is read again for each doc rather than
					// once per call.
					newDoc.TopDisplayedActivities = GetTopDisplayedActivities();
					newDoc.FlowType = doc.GetFlowType();
					newDoc.SplitToRecipients = doc.GetSplitItem();
					// Marks every row as unchanged, so the client receives a dataset that has no
					// pending changes.
					newDoc.AcceptChanges();
					
					// DataSet serialises as XML by default; the DataBinarySerialization server
					// setting switches it to binary remoting format.
					if (GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("DataBinarySerialization", false))
					{
						newDoc.RemotingFormat = SerializationFormat.Binary;
					}

					newDocsList.Add(newDoc);
					ServerDebug.Log(DebugFlags.ClientData, "DataUtil.ConvertToClientDocDataSet: item #{0} <- {1}.", doc.EntityID, DateTime.Now.ToLongTimeString());
				}
			}
			return newDocsList.ToArray();
		}
		
		/// <summary>
		/// Collects all attachment IDs and fetches their permissions in one query, then copies
		/// result columns 0 to 3 by position as attach ID, principal ID, rights and access.
		/// </summary>
		private static void AddAttachmentPermissions(Doc doc, CDocDataSet newDoc)
		{
			if (doc.Attachments != null && doc.Attachments.Count > 0)
			{
				try
				{
					List<long> attachIDs = new List<long>();
					foreach(Attachment att in doc.Attachments) attachIDs.Add(att.EntityID);
					DataTable attachmentPermissions = DocCommands.GetAttachmentsPermissions(attachIDs);

					foreach (DataRow dr in attachmentPermissions.Rows)
					{
						long attachID = 0;
						long principalID = 0;
						int rights = 0;
						long access = 0;
						// Each value is parsed through its string form, so any numeric column type
						// works, and a value that does not parse leaves 0 in that cell.
						long.TryParse(dr[0].ToString(), out attachID);
						long.TryParse(dr[1].ToString(), out principalID);
						int.TryParse(dr[2].ToString(), out rights);
						long.TryParse(dr[3].ToString(), out access);
						newDoc.AttachmentPermissions.Rows.Add(attachID, principalID, rights, access);
					}					
				}
				catch(Exception ex)
				{
					// Any failure is logged and swallowed. Rows added before the failure stay, and
					// the doc is still returned to the caller.
					Log.GetLog().Error("AddAttachmentPermissions failed", ex);
				}
			}
		}

		/// <summary>
		/// Make sure that every doc in the list was accessed once by its instructed user (its delegate).
		/// This is relevant only if current session has a delegate.
		/// </summary>
		/// <param name="docs"></param>
		/// <returns></returns>
		private static List<Doc> EnsureDocsAccessedByDelegate(List<Doc> docs)
		{
			// When UserID equals AccountID the session is not acting for another account, so no
			// refresh is needed.
			CommonSessionInfo Session = CommonSessionInfo.GetThreadSession();
			if (Session.UserID == Session.AccountID)
				return docs;	//no need to refresh docs
			List<long> docsIDsThatNeedRefreshing = new List<long>();
			foreach (Doc doc in docs)
			{
				// Only viewable docs that have no settings row for the current user yet need their
				// first delegate access recorded.
				if (doc.DocSettings.CurrentUserSettings == null && doc.CanViewDoc) //we don't run over each doc several times because of encrypted items
				{
					docsIDsThatNeedRefreshing.Add(doc.EntityID);
				}
			}
			if (docsIDsThatNeedRefreshing.Count == 0)
				return docs;
			// Records the first access for all marked docs in a single batched call.
			GlobalSettings.Logic.DocLogic.DocsFirstAccessedByDelegate(docsIDsThatNeedRefreshing.ToArray());
			
			// All docs are reloaded from DocCache, not only the marked ones, so the caller gets
			// the objects DocCache returns for the whole ID list.
			List<long> docIDs = docs.ConvertAll(x => x.EntityID);
			return DocCache.GetDocs(docIDs.ToArray());
		}

		public static void AddDocDetails(Doc doc, CDocDataSet ds, bool primaryDoc)
		{
			AddDocDetails(doc, ds, primaryDoc, true);
		}

		/// <summary>
		/// Fills one row of ds.Docs by position: index only increases, so the order of the writes
		/// must match the Docs table's column order, and adding or removing one write shifts every
		/// later column. Only Task, Decision and Meeting are handled; any other doc type throws
		/// NotSupportedException. When primaryDoc is false, the descriptions, the related-doc types
		/// and the principal lists are left blank or 0. User columns go through getUsersRow, which
		/// adds the referenced IDs to ds.Users.
		/// </summary>
		public static void AddDocDetails(Doc doc, CDocDataSet ds, bool primaryDoc, bool addDescriptionHTML)
		{
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			DocPrincipal docPrincipalForUser = doc.DocPrincipalForUser(session.AccountID);
			DocSetting docSettingCurrUser = doc.DocSettings.CurrentUserSettings;

			// The raw DocDataSet is needed for the parent and child tables read by
			// getRelatedDocsType.
			DocDataSet dds = (DocDataSet)doc.Data;

			bool isTask = false, isDecision = false, isMeeting = false;
			Task task = null; Decision decision = null; Meeting meeting = null;
			DateTime dueDate = Entity.NULL_DATE;
			if (doc is Task)
			{
				isTask = true;
				task = (Task)doc;
				dueDate = ((Task)doc).DueDate;
			}
			else
				if (doc is Decision)
				{
					isDecision = true;
					decision = (Decision)doc;
				}
				else
					if (doc is Meeting)
					{
						isMeeting = true;
						meeting = (Meeting)doc;
						dueDate = ((Meeting)doc).DueDate;
					}
					else throw new NotSupportedException(doc.ToString());

			// The folder context user can differ from the session account, so the folder is taken
			// from that user's DocPrincipal.
			long userForFolders = FolderLogic.GetContextUserID(session);
			DocPrincipal userDocPrincipal = doc.DocPrincipalForUser(userForFolders);
			// When the context user has no DocPrincipal on this doc, folder 100 is used.
			long folderID = userDocPrincipal == null ? 100L : userDocPrincipal.FolderID;
			int index = 0;
			DataRow dr = ds.Docs.NewRow();		
					
			dr[index++] = GetDSVal(doc.EntityID);
			dr[index++] = GetDSVal((int)doc.DocType);
			dr[index++] = GetDSVal(doc.Timestamp);
			dr[index++] = GetDSVal(doc.DetailsTimestamp);
			dr[index++] = GetDSDate(doc.CreatedOn);
			dr[index++] = getUsersRow(ds.Users, doc.CreatedBy);
			dr[index++] = getUsersRow(ds.Users, doc.From);
			dr[index++] = getUsersRow(ds.Users, doc.CreatedByDelegate);
			dr[index++] = GetDSDate(doc.ModifiedOn);
			dr[index++] = getUsersRow(ds.Users, doc.ModifiedBy);
			dr[index++] = GetDSVal(doc.Subject);
			dr[index++] = (primaryDoc ? GetDSVal(doc.DescriptionText) : String.Empty);
			// The HTML goes out only for a primary doc when addDescriptionHTML is true, and any
			// empty "<title />" element is removed first.
			dr[index++] = (primaryDoc && addDescriptionHTML ? GetDSVal(doc.DescriptionHtml != null ? doc.DescriptionHtml.Replace("<title />", "") : doc.DescriptionHtml) : String.Empty);
			dr[index++] = GetDSVal(doc.Reference);
			dr[index++] = GetDSVal((int)doc.Priority);
			dr[index++] = GetDSDate(doc.InitiatorReminderUtc);
			dr[index++] = GetDSDate(doc.PublishedDate);
			dr[index++] = GetDSDate(doc.StartDate);
			dr[index++] = GetDSVal((int)doc.Status);
			dr[index++] = GetDSVal((int)doc.UserStatus(session.AccountID));
			dr[index++] = GetDSDate(doc.UserStatusDate(session.AccountID));
			dr[index++] = GetDSVal(doc.CustomTemplateID);
			dr[index++] = GetDSVal(DocHelper.GetTypeName(doc));
			dr[index++] = GetDSVal((int)doc.MailOptionKey);
			dr[index++] = GetDSVal((int)doc.CreatorDelegatePrivacy);
			// Stored as a plain bool rather than through GetDSVal, since the bitwise test can
			// never give null.
			dr[index++] = (doc.DelegatePrivacy & DelegatePrivacyFlags.ByPrincipal) != 0;
			dr[index++] = GetDSVal(doc.AttachmentCount);
			dr[index++] = GetDSVal(doc.HideFromAncestors);
			dr[index++] = GetDSVal(doc.HideFromParentRecipient);

			//if is meeting add mealog
			dr[index++] = isMeeting ? getUsersRow(ds.Users, meeting.MinutedBy) : DBNull.Value;
			dr[index++] = GetDSVal(isMeeting ? meeting.Agenda : null);
			dr[index++] = GetDSVal(isMeeting ? meeting.Scratchpad : null);

			//Completion date
			dr[index++] = GetDSDate(GetCompletionDate(session.AccountID, doc));
			//Decision maker				
			dr[index++] = GetDSVal(isDecision ? decision.DecidedBy : null);
			dr[index++] = GetDSDate(isDecision ? decision.DecidedOn : Entity.NULL_DATE);

			//Due Date								
			dr[index++] = dueDate;
			dr[index++] = GetDSDate(isTask ? task.OriginalDueDate : Entity.NULL_DATE);

			//Doc parents
			dr[index++] = GetDSVal(DocHelper.GetDocsList(doc.ParentDocs));
			// This column is always written as an empty string.
			dr[index++] = GetDSVal(String.Empty);
			// getRelatedDocsType gives 0 for none, ItemSet for several, or the single related
			// doc's type; non-primary rows always get 0.
			dr[index++] = primaryDoc ? getRelatedDocsType(dds.V_DocParents) : 0;
			dr[index++] = primaryDoc ? getRelatedDocsType(dds.V_DocChildren) : 0;

			// doc settings
			dr[index++] = GetDSVal(docSettingCurrUser == null || docSettingCurrUser.IsDirty);
			dr[index++] = GetDSDate(doc.RecipientReminderUtc);
			dr[index++] = GetDSVal(folderID);
			dr[index++] = GetDSVal(GetFolderFullPath(folderID));
			// The four notification columns that follow get DBNull when the user has no settings
			// row; a tri-state is true only when it is True.
			dr[index++] = (docPrincipalForUser == null) ? (object)DBNull.Value : GetDSDate(docPrincipalForUser.DeletionDate);
			dr[index++] = (docSettingCurrUser == null) ?
							(object)DBNull.Value : GetDSVal(getNotifyValue(docSettingCurrUser.NotifyModified));
			dr[index++] = (docSettingCurrUser == null) ?
							(object)DBNull.Value : GetDSVal(getNotifyValue(docSettingCurrUser.NotifyClosed));
			dr[index++] = (docSettingCurrUser == null) ?
							(object)DBNull.Value : GetDSVal(getNotifyValue(docSettingCurrUser.NotifyClosedByOtherRecipients));
			dr[index++] = (docSettingCurrUser == null) ?
							(object)DBNull.Value : docSettingCurrUser.NotifyTypes;

			// security flags
			dr[index++] = (doc.Flags & DocFlags.NoEditDue) != 0;
			dr[index++] = (doc.Flags & DocFlags.NoResponse) != 0;
			dr[index++] = (doc.Flags & DocFlags.NoViewDue) != 0;
			dr[index++] = (doc.Flags & DocFlags.NoCViewDue) != 0;
			dr[index++] = (doc.Flags & DocFlags.HideFromAdmins) != 0;

			dr[index++] = GetDSVal(doc.CanDelete);
			dr[index++] = GetDSVal(doc.CanEdit);
			dr[index++] = GetDSVal(doc.CanAddSubDocs);
			dr[index++] = GetDSVal(doc.CanAddActivity);
			dr[index++] = GetDSVal(doc.CanAddAttachments);
			dr[index++] = GetDSVal(doc.CanAddViewers);
			dr[index++] = GetDSVal(doc.CanForward);
			dr[index++] = GetDSVal(doc.CanReject);
			dr[index++] = GetDSVal(doc.CanComplete);
			dr[index++] = GetDSVal(doc.CanReopen);
			dr[index++] = GetDSVal(doc.CanPublish);
			dr[index++] = GetDSVal(doc.CanRestore);
			dr[index++] = GetDSVal(doc.CanUnreject);
			dr[index++] = GetDSVal(doc.CanMoveToRecycle);
			dr[index++] = GetDSVal(primaryDoc);
			// This column is always DBNull.
			dr[index++] = DBNull.Value; //PrincipalDeleted
			//task or meeting recipients and observers
			dr[index++] = GetDSVal(primaryDoc && isMeeting ?
				DocHelper.GetPrincipalsList(doc, DocRightsEnum.Recipient) : null);
			// Recipient and CC lists, like the line before, are built only for a primary Meeting.
			// The observer list that follows is built for any primary doc.
			dr[index++] = GetDSVal(primaryDoc && isMeeting ?
				DocHelper.GetPrincipalsList(doc, DocRightsEnum.CCList) : null);
			dr[index++] = primaryDoc ?
				DocHelper.GetPrincipalsList(doc, DocRightsEnum.Observer) : String.Empty;
			//users and groups who has add right to the entire document
			dr[index++] = DocHelper.GetPrincipalsList(doc, DocRightsEnum.AddSubDoc, false);
			// The AddSubDoc principal list is written for every doc, primary or not: once with
			// false and once with true in two separate columns.
			dr[index++] = DocHelper.GetPrincipalsList(doc, DocRightsEnum.AddSubDoc, true);
			//final attributes
			dr[index++] = GetDSVal(doc.CanFreeze);
			dr[index++] = GetDSVal(doc.CanCancel);
			dr[index++] = GetDSVal(doc.CanStart);
			// am I the principal who fired the doc? then I can undo suspend
			dr[index++] = GetDSVal(docPrincipalForUser != null ? docPrincipalForUser.UserDeletionDate : Entity.NULL_DATE);
			// This column is always DBNull.
			dr[index++] = DBNull.Value; //AlertEveryModification - moved to Docs from ACTIONDEV-491			
			dr[index++] = GetDSVal((doc.Flags & DocFlags.GlblAccess) != 0);

			dr[index++] = GetDSDate(doc.ScheduledToUtc);
			dr[index++] = GetDSVal(doc.CalendarReference);
			// Only Tasks get an actual work duration: the user's own DocPrincipal value when they
			// have one, otherwise the doc-level value. Both come from the database and are
			// converted by convertActualWorkDurationToDays. Other doc types get NULL_FLOAT.
			dr[index++] = GetDSVal(doc.DocType == DocTypeEnum.Task ? (docPrincipalForUser == null ? getActualWorkDurationFromDoc(doc.EntityID) : getActualWorkDurationFromDocPrincipal(doc.EntityID, docPrincipalForUser.PrincipalID)): Entity.NULL_FLOAT);
			// For Tasks this is an HTML table listing each principal's duration; other types get
			// an empty string.
			dr[index++] = GetDSVal(doc.DocType == DocTypeEnum.Task ? getUserActualWorkDuration(doc.EntityID) : string.Empty);
			
			ds.Docs.Rows.Add(dr);
		}

		/// <summary>
		/// Builds an HTML table with one row per distinct principal on the doc, holding the
		/// HTML-encoded name and the converted duration. Returns an empty string without querying
		/// when the current ConnectionContext is in a transaction.
		/// </summary>
		private static string getUserActualWorkDuration(long docID)
		{
			string ret = string.Empty;
			using (ConnectionContext cc = ConnectionContext.Current)
			{
				if (cc.InTransaction)
				{
					Log.GetLog().Debug(string.Format("getUserActualWorkDuration in transaction for docID: {0}", docID));
					return ret;
				}
			}
			
			try
			{
				// Tracks principals already written, so a principal with several ABDocPrincipals
				// rows is listed once, with the duration from its first row.
				Dictionary<long, bool> existsInTable = new Dictionary<long, bool>();
				Database context = GetDB();
				var docPrincipalParam = new { DocID = docID };
				string sql = "SELECT * FROM ABDocPrincipals WHERE DocID = @DocID";
				List<ABDocPrincipal> docPrincipals = context.Fetch<ABDocPrincipal>(sql, docPrincipalParam);
				
				ret = "<table align=\"\" cellspacing=\"0\" cellpadding=\"2\" class=\"main2\">";
				foreach (ABDocPrincipal dp in docPrincipals)
				{
					if (!existsInTable.ContainsKey(dp.PrincipalID))
					{
						ret += "<tr>";
						existsInTable.Add(dp.PrincipalID, true);

						// One SingleById query is run for each distinct principal.
						ABPrincipal principal = context.SingleById<ABPrincipal>(dp.PrincipalID);
						ret += "<td class=\"cell2 FieldPrincipalName \" style=\"width: auto\">" + HttpUtility.HtmlEncode(principal.PrincipalName) + "</td>";
						// The cell is empty when the duration is null or NULL_FLOAT. Otherwise it
						// holds the converted value, for example 36 becomes 1.5 when UseDateTime
						// is false.
						ret += "<td class=\"cell2 FieldUserActualWorkDuration \" style=\"width: auto\">" + ((dp.ActualWorkDuration != null && dp.ActualWorkDuration != Entity.NULL_FLOAT) ? convertActualWorkDurationToDays(dp.ActualWorkDuration).ToString() : "") + "</td>";
						ret += "</tr>";
					}
				}
				ret += "</table>";
			}
			catch (Exception e)
			{
				// Any failure throws away the partial HTML and the method returns an empty string.
				Log.GetLog().Error(String.Format("getUserActualWorkDuration failed for docID: {0}", docID), e);
				ret = string.Empty;
			}

			return ret;
		}

		/// <summary>
		/// Reads the principal's row with NOLOCK and converts the duration of the first match. It
		/// returns NULL_FLOAT when no row is found, on error, or inside a transaction.
		/// </summary>
		private static double getActualWorkDurationFromDocPrincipal(long docID, long principalID)
		{
			double ret = Entity.NULL_FLOAT;
			using (ConnectionContext cc = ConnectionContext.Current)
			{
				if (cc.InTransaction)
				{
					Log.GetLog().Debug(string.Format("getActualWorkDurationFromDocPrincipal in transaction for docID: {0} and principalID: {1}", docID, principalID));
					return ret;
				}
			}
			
			try
			{
				Database context = GetDB();
				var paramIds = new { DocID = docID, PrincipalID = principalID };
				string sql = "SELECT * FROM ABDocPrincipals WITH (NOLOCK) WHERE DocID = @DocID AND PrincipalID = @PrincipalID";
				List<ABDocPrincipal> doc = context.Fetch<ABDocPrincipal>(sql, paramIds);
				if (doc != null && doc.Count > 0)
				{
					ret = convertActualWorkDurationToDays(doc[0].ActualWorkDuration);
				}
			}
			catch (Exception e)
			{
				Log.GetLog().Error(String.Format("getActualWorkDurationFromDocPrincipal failed for docID: {0} and principalID: {1}", docID, principalID), e);
				ret = Entity.NULL_FLOAT;
			}

			return ret;
		}

		/// <summary>
		/// Same pattern as the method above, but it reads the doc-level ActualWorkDuration from
		/// ABDocs.
		/// </summary>
		private static double getActualWorkDurationFromDoc(long docID)
		{
			double ret = Entity.NULL_FLOAT;
			using (ConnectionContext cc = ConnectionContext.Current)
			{
				if (cc.InTransaction)
				{
					Log.GetLog().Debug(string.Format("getActualWorkDurationFromDoc in transaction for docID: {0}", docID));
					return ret;
				}
			}

			try
			{
				Database context = GetDB();
				var paramIds = new { DocID = docID };
				string sql = "SELECT * FROM ABDocs WITH (NOLOCK) WHERE DocID = @DocID";
				List<ABDoc> doc = context.Fetch<ABDoc>(sql, paramIds);
				if (doc != null && doc.Count > 0)
				{
					if (doc[0].ActualWorkDuration != null)
					{
						ret = convertActualWorkDurationToDays(doc[0].ActualWorkDuration);
					}
				}
			}
			catch (Exception e)
			{
				Log.GetLog().Error(String.Format("getActualWorkDurationFromDoc failed for docID: {0}", docID), e);
				ret = Entity.NULL_FLOAT;
			}

			return ret;
		}

		/// <summary>
		/// A null input gives NULL_FLOAT. Otherwise the value is returned raw when UseDateTime is
		/// true, or divided by 24 and rounded to two decimals when it is false.
		/// </summary>
		private static double convertActualWorkDurationToDays(double? actualWorkDuration)
		{
			double ret;
			if (actualWorkDuration != null)
			{
				bool useDateTime = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UseDateTime", false);
				if (!useDateTime)
				{
					// Example: 10 / 24 = 0.41666 rounds to 0.42. Math.Round without a mode rounds
					// midpoints to the even digit.
					ret = Math.Round(actualWorkDuration.Value/24, 2);
				}
				else
				{
					ret = actualWorkDuration.Value;
				}
			}
			else
			{
				ret = Entity.NULL_FLOAT;
			}
			return ret;
		}

		/// <summary>
		/// Only TriStateBool.True maps to true; every other state maps to false.
		/// </summary>
		private static bool getNotifyValue(TriStateBool val)
		{
			return val == TriStateBool.True;
		}

		private static object getFolderName(long folderID)
		{
			// Folder 0 gives null, a folder missing from FolderCache gives DBNull, and any other
			// folder gives its name.
			if (folderID == 0)
				return null;	//that's how it works on client side.

			Folder folder = FolderCache.GetFolder(folderID);
			if (folder != null)
				return folder.Name;

			return DBNull.Value;
		}

		/// <summary>
		/// Builds a backslash-separated path from the root down to the folder by following
		/// ParentFolder until it reaches 0. For example, B with parent A, where A has parent 0,
		/// gives "A\B". Folder 0 gives null and a folder missing from the cache gives an empty
		/// string.
		/// </summary>
		public static string GetFolderFullPath(long folderID)
		{
			string folderPath = "";
			try
			{
				if (folderID == 0)
				{
					return null;
				}
				Folder folder = FolderCache.GetFolder(folderID);
				if (folder == null)
				{
					folderPath = string.Empty;
				}
				else
				{
					folderPath = folder.Name;
					// Folders 100 and 101 return only their own name, without walking up through
					// their parents.
					if(folder.EntityID != 100L && folder.EntityID != 101L)
					{
						/*ACTIONDEV-668 special users inbox gets a special gatherings folder id (101) but its parent is not the other special gatherings folder id (+100)*/
						while (folder.ParentFolder != 0)
						{
							folder = FolderCache.GetFolder(folder.ParentFolder);
							folderPath = folder.Name + @"\" + folderPath;
						}
					}
				}
			}
			catch(Exception e)
			{
				// Any exception is logged and the path built so far is returned.
				Log.ServerLog.Error("Error in GetFolderFullPath", e);
			}
			return folderPath;
		}

		/// <summary>
		/// Reads the related doc ID from column 1 of the single row, cast to long, and takes that
		/// doc's type from DocCache.
		/// </summary>
		private static int getRelatedDocsType(DataTable table)
		{
			if (table == null || table.Rows.Count == 0)
				return 0;

			// Several related docs are shown as one ItemSet type instead of listing each type.
			if (table.Rows.Count > 1)
				return (int)DocTypeEnum.ItemSet;

			// Case: one document
			// Return the document's type. Type = 0 means "Other"

			return (int)DocCache.GetDoc((long)table.Rows[0][1]).DocType;
		}

		private static void AddAttachments(Doc doc, CDocDataSet ds)
		{
			// Adds one row per attachment. Delete and edit are granted only when the attachment
			// allows it and the doc also allows adding attachments. The eighth column is always
			// DBNull.
			foreach (Attachment a in doc.Attachments)
			{
				ds.Attachments.Rows.Add(
					GetDSVal(a.EntityID),
					GetDSVal(a.Name),
					GetDSVal((int)a.AttachType),
					GetDSVal(a.Notes),
					a.CreatedOn,
					getUsersRow(ds.Users, a.CreatedBy),
					getUsersRow(ds.Users, a.CreatedByDelegate),
					DBNull.Value,
					a.DisplayText,
					a.CanDelete && doc.CanAddAttachments,
					a.CanEdit && doc.CanAddAttachments);
			}
		}

		private static void AddActivities(Doc doc, CDocDataSet ds, long lastActivityID, int activityCount, bool formatUserActivities, bool responseOnly, bool ensureResponse)
		{
			// No related activities to parent document - in this case the parent document will be returned with no activity at all
			if (doc.Activities == null)
				return;

			// Clients older than versionSupportsActivitiesLimit get every activity whatever the
			// paging arguments say. For newer clients, the MinValue markers are replaced with
			// defaults.
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

			if (session.ClientVersion < versionSupportsActivitiesLimit)
			{
				lastActivityID = Int64.MaxValue;
				activityCount = Int32.MaxValue;
			}
			else
			{
				// Int64.MinValue means no start limit and is swapped for Int64.MaxValue;
				// Int32.MinValue means use the server's TopDisplayedActivities setting.
				if (lastActivityID == Int64.MinValue)
					lastActivityID = Int64.MaxValue;

				if (activityCount == Int32.MinValue)
					activityCount = GetTopDisplayedActivities();
			}
			int currentlyshown = 0;
			int totalAvailable = 0;
			// GetLatestActivities fills currentlyshown and totalAvailable through ref, and these
			// become the dataset's paging counters below.
			var activities = doc.GetLatestActivities(lastActivityID, activityCount, responseOnly, ensureResponse, ref currentlyshown, ref totalAvailable);
			foreach (Activity a in activities)
			{
				string activityDesc;
				// When formatting is asked for, user activities show as "person : description";
				// every other activity uses its system text.
				if (formatUserActivities && a.ActivityType == ActivityTypeEnum.UserActivity)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(a.GetPersonName()).Append(" : ").Append(a.Description);
					activityDesc = sb.ToString();
				}
				else
				{
					try
					{
						// Reading ActivitySysText can throw. The activity is then still added,
						// with an empty description and a logged warning.
						activityDesc = (string) DataUtil.GetDSVal(a.ActivitySysText);
					}
					catch(Exception ex)
					{
						Log.ServerLog.Warn("Failed to retreive activity text in activity " + a.ActivityType + ", id: " + a.EntityID, ex);
						activityDesc = "";
					}
				}

				ds.Activities.Rows.Add(
					GetDSVal(a.EntityID),
					GetDSVal(a.Timestamp),
					GetDSDate(a.CreatedOn),
					getUsersRow(ds.Users, a.CreatedBy),
					getUsersRow(ds.Users, a.CreatedByDelegate),
					GetDSVal((int)a.ActivityType),
					GetDSVal(a.Description),
					GetDSVal(a.RichDescription),
					activityDesc,
					GetDSVal(a.CanEdit),
					GetDSVal(a.CanDelete),
					GetDSVal(a.TransactionID)
					);
			}

			ds.CurrentActivities = currentlyshown;
			ds.TotalActivities = totalAvailable;
			// This counts over all of doc.Activities, not only the returned page: it counts the
			// user activities created by the session account.
			ds.UserActivities = doc.Activities.FindAll(x => (x.ActivityType == ActivityTypeEnum.UserActivity) && (x.CreatedBy == session.AccountID)).Count;
		}

		public static void AddRights(Doc doc, CDocDataSet ds)
		{
			// Adds one row per access right that has a positive principal ID, with that
			// principal's status, status date and scheduled date. Rights with zero or negative IDs
			// are logged and skipped.
			foreach (DocRight right in doc.DocAccessRights)
			{
				if (right.PrincipalID > 0)
				{
					ds.Rights.Rows.Add(
						getUsersRow(ds.Users, right.PrincipalID),
						GetDSVal((int)right.AccessRight),
						GetDSVal(right.SortIndex),
						GetDSVal((int) doc.UserStatus(right.PrincipalID)),
						doc.UserStatusDate(right.PrincipalID),
						doc.DocSettings.GetDocSettingScheduledToDate(right.PrincipalID)
						);
				}
				else
				{
					Log.GetLog().Warn(String.Format("Server.Data.DataUtil.addRights: PrincipalID = {0}, ", right.PrincipalID));
				}
			}
		}

		public static void AddParents(Doc doc, CDocDataSet ds)
		{
			// Every parent is added, including ones the user cannot view, together with its
			// CanViewDoc value.
			foreach (Doc parentDoc in doc.ParentDocs)
				ds.DocParents.AddDocParentsRow(parentDoc.EntityID, parentDoc.Subject,
					parentDoc.CanViewDoc, parentDoc.StartDate,
					(int)parentDoc.DocType, parentDoc.Reference);
		}

		private static void AddChildren(Doc doc, CDocDataSet ds)
		{
			// A child is listed when the item itself can be viewed or the parent doc is
			// accessible. Child rows are marked non-primary and get their ordinal within the
			// parent.
			foreach (ItemBriefInfo item in doc.SubItemsBriefInfo)
			{
				if (item.CanView || doc.IsAccessible)
				{
					CDocDataSet.DocsRow docRow = ds.Docs.NewDocsRow();

					docRow.DocID = item.ItemID;
					docRow.DocType = (int)item.ItemType;
					docRow.TStamp = item.Timestamp;
					docRow.DetailsTStamp = item.DetailsTimestamp;
					docRow.CreatedOn = item.CreatedOn;
					// getUsersRow adds the originator to Users, so AddChildren must run before
					// PopulateUsers.
					docRow.FromUser = (long)getUsersRow(ds.Users, item.OriginatorID);
					docRow.Subject = item.Subject;
					docRow.DescriptionText = item.DescriptionText;
					docRow.DescriptionHTML = item.DescriptionHtml;
					docRow.Reference = item.Reference;
					docRow.Status = (int)item.Status;
					docRow.CustomTemplateID = item.TypeID;
					docRow.CustomTemplateName = item.ItemName;
					docRow.DueDate = item.DueDate;
					docRow.OriginalDueDate = item.OriginalDueDate;
					docRow.Recipients = item.RecipientsAsString;
					docRow.Viewers = item.ViewersAsString;

					docRow.IsPrimary = false;
					docRow.Ordinal = doc.GetChildOrdinal(item.ItemID);
					// In a quick doc, children with a custom type also get their custom fields.
					// This loads each such child in full from DocCache.
					if (ds.IsQuickDoc() && item.TypeID > 0)
						AddCustomFields(DocCache.GetDoc(item.ItemID),ds);

					ds.Docs.AddDocsRow(docRow);
				}
			}
		}

		private static void AddCustomFields(Doc doc, CDocDataSet ds)
		{
			// Docs with no custom template, or whose template is not in TemplateCache, add no
			// custom field rows.
			if (doc.CustomTemplateID == 0)
				return;
			Template template = TemplateCache.GetTemplate(doc.CustomTemplateID);
			if (template == null)
				return;

			DocDataSet dds = (DocDataSet)doc.Data;

			// Get custom fields
			CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
			long accountID = sessionInfo.AccountID;
			long[] recipientIDs = doc.Recipients;

			// Fields are visited in sort-index order. A field is added when it is enabled or has a
			// non-empty stored value, and its usage decides whose value rows are copied.
			foreach (TemplateField field in GetSortedFields(template))
			{
				// Viewer-only values are stored under principal 0 and shared by all viewers; other
				// usages are checked under the current account.
				var principalIDForFieldandProfile = field.Usage == FieldUsageEnum.ForViewersOnly || field.Usage == FieldUsageEnum.ForViewersOnlyReadOnly ? 0 : accountID;
				var customFieldRow =
					dds.ABCustomFields.FindByDocIDFieldIDPrincipalID(doc.EntityID, field.FieldID, principalIDForFieldandProfile);
				// The first step only decides visibility. The rows actually copied are chosen by
				// usage in the switch below.
				bool fieldEnabled = field.Enabled;
				bool fieldHasValue = customFieldRow != null;
				if (fieldHasValue)
				{
					Field fieldData = FieldCache.GetField(field.FieldID);
					switch (fieldData.DataType)
					{
						case FieldDataTypeEnum.Integer:
							fieldHasValue = !customFieldRow.IsIntValueNull();
							break;
						case FieldDataTypeEnum.Date:
							// A date counts as empty when it is DBNull or Entity's null date.
							fieldHasValue = !(customFieldRow.IsDateValueNull() || Entity.IsNullDate(customFieldRow.DateValue));
							break;
						case FieldDataTypeEnum.Float:
							// Single.MinValue counts as an empty float.
							fieldHasValue = !customFieldRow.IsFloatValueNull() && customFieldRow.FloatValue != Single.MinValue;
							break;
						case FieldDataTypeEnum.List:
							// A list value of 0 counts as no selection.
							fieldHasValue = !customFieldRow.IsIntValueNull() && customFieldRow.IntValue != 0;
							break;
						case FieldDataTypeEnum.Text:
						case FieldDataTypeEnum.MultiList:
						case FieldDataTypeEnum.Principal:
							// For types not handled in this switch, such as ActionFile, having a
							// row is enough to count as having a value.
							fieldHasValue = !(customFieldRow.IsStringValueNull() || customFieldRow.StringValue.Equals(string.Empty));
							break;
					}

				}

				// A disabled field is still sent when it carries a value, so stored data stays
				// visible.
				if (fieldEnabled || fieldHasValue)
				{
					switch (field.Usage)
					{
						case FieldUsageEnum.ForViewersOnly:
						case FieldUsageEnum.ForViewersOnlyReadOnly:
							addCustomFieldsRow(dds, ds, doc.EntityID, field.FieldID, 0, field.Usage);
							break;

						case FieldUsageEnum.ByDocCreator:
							// A user with AddObserver right gets their own row. Without it, a doc
							// admin gets one row per recipient, and anyone else gets none.
							if (doc.HasRight(CommonSessionInfo.GetThreadSession().AccountID, DocRightsEnum.AddObserver))
								addCustomFieldsRow(dds, ds, doc.EntityID, field.FieldID, CommonSessionInfo.GetThreadSession().AccountID, field.Usage);
							else
							{
								if (doc.IsAdmin)
								{
									for (int i = 0; i < recipientIDs.Length; i++)
										addCustomFieldsRow(dds, ds, doc.EntityID, field.FieldID, recipientIDs[i], field.Usage);
								}
							}
							break;
						// Read-only creator fields always send every recipient's row. Usages not
						// listed here add nothing.
						case FieldUsageEnum.ByDocCreatorReadOnly:
							for (int i = 0; i < recipientIDs.Length; i++)
								addCustomFieldsRow(dds, ds, doc.EntityID, field.FieldID, recipientIDs[i], field.Usage);
							break;
					}
				}
			}
		}
		
		private static void addCustomFieldsRow(DocDataSet dds, CDocDataSet cds, long docID, long fieldID, long principalID, FieldUsageEnum usage)
		{
			// Adds nothing when there is no stored row for the given doc, field and principal.
			Field field = FieldCache.GetField(fieldID);
			var row = dds.ABCustomFields.FindByDocIDFieldIDPrincipalID(docID, fieldID, principalID);
			
			if (row != null)
			{
				// For Principal fields, stringValue holds emails in place of IDs (see
				// GetFieldStringValue); the raw ID values are not copied.
				string stringValue = GetFieldStringValue(field, row);
				// This default display text is replaced below for list fields with a lookup list
				// and for ActionFile fields.
				string valueDisplay = DocHelper.FieldValueAsString(dds, docID, fieldID, principalID);
				try
				{
					if (field.DataType == FieldDataTypeEnum.List || field.DataType == FieldDataTypeEnum.MultiList)
					{
						SelraNia.Shared.Web.Common.Entities.Templates.Field dbField = Dashboard.TemplateModal.Modal.GetField(fieldID, null);
						// The lookup text replaces the default only when the dashboard field
						// exists and has a positive ListID.
						if (dbField != null && dbField.ListID > 0)
						{
							// A List with a DBNull IntValue shows "". A MultiList passes its whole
							// string value to the multi-lookup call.
							valueDisplay = field.DataType == FieldDataTypeEnum.List
								? row["IntValue"] == DBNull.Value
									? ""
									: DocLogic.GetLookupValuesForActivity(dbField, fieldID, long.Parse(row["IntValue"].ToString()))
								: DocLogic.GetMultiLookupValuesForActivity(dbField, fieldID, stringValue);
						}
					}
					else if (field.DataType == FieldDataTypeEnum.ActionFile && !string.IsNullOrEmpty(stringValue))
					{
						// ActionFile values are comma-separated attachment IDs. Each positive ID
						// found in cds.Attachments is shown by name, and the rest are skipped. For
						// example, "12,x,40" with only 40 present shows the name of attachment 40.
						string[] atts = stringValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
						StringBuilder attsDisplay = new StringBuilder();
						for (int i = 0; i < atts.Length; i++)
						{
							long attID = 0;
							if (long.TryParse(atts[i], out attID) && attID > 0)
							{
								CDocDataSet.AttachmentsRow attachmentRow = cds.Attachments.FindByAttachID(attID);
								if (attachmentRow != null)
								{
									// The comma is added only before the second and later names,
									// so the display has no leading comma.
									if (!string.IsNullOrEmpty(attsDisplay.ToString()))
										attsDisplay.Append(",");
									attsDisplay.Append(attachmentRow.Name);
								}
							}
						}
						valueDisplay = attsDisplay.ToString();
					}
				}
				catch(Exception ex)
				{
					// A failure while looking up display text is logged, and valueDisplay keeps
					// its value from before the failure.
					Log.GetLog().Error(string.Format("Error in getting list values, fieldID: {0}, row: {1}", field.EntityID, row!=null ? row["IntValue"] : "null"), ex);
				}

				// The column order here must match the CustomFields table: IDs, string value, the
				// three typed values, then name, display text, usage and data type.
				cds.CustomFields.Rows.Add(
					row["DocID"],
					row["FieldID"],
					row["PrincipalID"],
					stringValue,
					row["IntValue"],
					row["FloatValue"],
					row["DateValue"],
					field.Name,
					valueDisplay,
					usage,
					field.DataType);
			}
		}

		private static string GetFieldStringValue(Field field, DocDataSet.ABCustomFieldsRow row)
		{
			// Throws ArgumentNullException for a null field or row.
			if (field == null)
				throw new ArgumentNullException("field");
			if (row == null)
				throw new ArgumentNullException("row");

			string stringValue;
			// Each comma-separated entry of a Principal field that parses as an ID and is in
			// PrincipalCache is replaced by its primary email. Other entries stay as they are, so
			// "5,abc" becomes "<email of 5>,abc".
			if (field.DataType == FieldDataTypeEnum.Principal && !row.IsStringValueNull() && !string.IsNullOrEmpty(row.StringValue)) //ACTIONDEV-672
			{
				string[] principals = row.StringValue.Split(',');
				for (int i = 0; i < principals.Length; i++)
				{
					long principalID;
					if (long.TryParse(principals[i], out principalID))
					{
						Principal principal = PrincipalCache.GetPrincipal(principalID);
						if (principal != null)
							principals[i] = principal.EmailPrimary;
					}
				}
				stringValue = string.Join(",", principals);
			}
			else
			{
				// "as string" turns a DBNull StringValue into null instead of throwing.
				stringValue = row["StringValue"] as string;
			}
			return stringValue;
		}

		private static IList<TemplateField> GetSortedFields(Template template)
		{
			//SortedList (of TemplateFields) is sorted automatically by sortIndex. Insert the fields in sorted order.
			SortedList<float, TemplateField> sorter = new SortedList<float, TemplateField>();
			foreach (TemplateField field in template.Fields)
			{
				float sortIndex = field.SortIndex;
				// Equal sort indices are pushed up by 1/Count until the key is free, so ties keep
				// template order. With 3 fields all at 1, the keys are 1, 1.333 and 1.667. A
				// pushed key can pass a later index, so fields at 1, 1 and 1.2 sort as 1, 1.2,
				// 1.333.
				while (sorter.ContainsKey(sortIndex))
					sortIndex = sortIndex + 1.0f / (float)template.Fields.Count;
				sorter.Add(sortIndex, field);
			}
			return sorter.Values;
		}

		#endregion

		#region CTemplateDataset

		public static CTemplateDataset[] GetClientTemplateDataSet(List<Template> templates, ref FieldLookupRelation[] lookupRelations)
		{
			// Relations are computed once for all templates when the caller passes none, and
			// handed back through ref so later calls can reuse them.
			if (lookupRelations == null) //if we didn't get a lookup relations result, need to create it now
				lookupRelations = getLookupRelations(templates);

			// One dataset is built per template, in input order; unlike docs, none are filtered
			// out.
			CTemplateDataset[] ctds = new CTemplateDataset[templates.Count];
			int tempIndex = -1;
			Principal account = PrincipalCache.GetPrincipal(CommonSessionInfo.GetThreadSession().AccountID);
			bool isTemplateAdmin;
			bool isTemplateRegular;
			foreach (Template temp in templates)
			{
				// tempIndex starts at -1 and is increased before use, so the first template goes
				// into slot 0.
				ctds[tempIndex = tempIndex + 1] = new CTemplateDataset();
				addTemplateDetails(temp, ctds[tempIndex], account, out isTemplateAdmin, out isTemplateRegular);
				// addFieldsDetails returns the fields in lookup-dependency order, and the next two
				// steps use that list.
				ArrayList fieldsOrder = addFieldsDetails(temp, ctds[tempIndex], account, isTemplateAdmin, isTemplateRegular);
				addFieldProperties(fieldsOrder, ctds[tempIndex]);
				addLookupValues(fieldsOrder, lookupRelations, ctds[tempIndex]);
				addFieldsDefaults(temp, ctds[tempIndex]);
		        
				// Runs after every step that adds principals: template details, rights,
				// recipients, fields and field rights.
				PopulateUsers(ctds[tempIndex].Principals);
				addTemplateAttachments(temp, ctds[tempIndex]);
				AddBestPractice(temp, ctds[tempIndex]);
				// A template with no state machine (StateMachineID 0) uses the full life cycle.
				ctds[tempIndex].FullLifeCycle = temp.StateMachineID == 0;
				
				ctds[tempIndex].IdNameFieldsDefaults = TemplateLogic.GetIdNameFieldsDefaults(temp.EntityID);

				// Marks all rows unchanged before the dataset is returned.
				ctds[tempIndex].AcceptChanges();
			}
			return ctds;
		}

		private static void addTemplateDetails(Template template, CTemplateDataset ds, Principal account,
			out bool isTemplateAdmin, out bool isTemplateRegular)
		{
			TemplateDataSet tds = (TemplateDataSet)template.Data;
			TemplateDataSet.ABTemplatesRow templateDataRow = tds.ABTemplates[0];
			// Favorites are fetched once per template; a null result just means the template is
			// not marked as a favorite.
			var favTemplates = GlobalSettings.Logic.TemplateLogic.GetFavoriteTemplates();
			// The two out flags are assigned inside this argument list. An admin right also counts
			// as regular, and the values are written into the row and returned to the caller at
			// the same time.
			ds.Template.Rows.Add(
				template.EntityID,
				template.Name,
				template.Description,
				template.DocType,
				template.Timestamp,
				template.CreatedOn,
				getUsersRow(ds.Principals, template.CreatedBy),
				getUsersRow(ds.Principals, template.OwnerID),
				GetDSVal(template.CreatorForm),
				GetDSVal(template.RecipientForm),
				template.IsRightToLeft,
				template.Disabled,
				isTemplateAdmin = template.HasRight(account, TemplateAccessRightsEnum.Admin, false),
				isTemplateRegular = isTemplateAdmin || template.HasRight(account, TemplateAccessRightsEnum.Regular, false), // Admin gets Regular automatically,
				templateDataRow.TaskTo,
				templateDataRow.TaskCC,
				templateDataRow.DecisionTo,
				templateDataRow.DecisionCC,
				templateDataRow.MeetingParticipants,
				templateDataRow.MeetingAbsents,
				templateDataRow.MeetingDistribution,
				template.DefaultSubject,
				template.DefaultDescription,
				template.HasDueDate,
				template.DefaultDuration,
				template.AllowReject,
				template.AllowSkipPendingApproval,
				template.AllowForward,
				template.AllowModifyCCList,
				template.MeetingTemplate,
				favTemplates != null && favTemplates.List.FindByEntityID(template.EntityID) != null, // Template is favorite
				template.RequireResponseOnComplete,
				template.IsParentItem,
				template.IsCorrespondence,
				template.IsRecurrent,
		        template.RecurrenceRunTime,
		        template.RecurrenceDuration,
				template.RecurrenceSubTypeID,
				template.HasDescription
				);
			// Rights and recipients are added after the template row; both only add entries to
			// ds.Principals apart from the rights rows themselves.
			addTemplateRights(template, ds, tds, account);
			addTemplateRecipients(ds,
				template.TaskTo, template.TaskCC,
				template.DecisionTo, template.DecisionCC,
				template.MeetingParticipants, template.MeetingAbsents, template.MeetingDistribution);
		}

		private static void addTemplateRights(Template template, CTemplateDataset ds, TemplateDataSet tds, Principal account)
		{
			if (!template.HasRight(account, TemplateAccessRightsEnum.Admin, false)) // Only template admin can get template rights rows
				return;
			foreach(DataRow row in tds.ABTemplateRights.Rows)
			{
				// Rights are copied by position: column 1 is the principal and column 2 the right.
				// An admin with no row of their own, on a template granted to the all-group, then
				// gets an extra Regular row.
				ds.TemplateRights.Rows.Add(getUsersRow(ds.Principals, (long)row[1]), row[2]);
			}

			// Add 'regular' right
			if (ds.TemplateRights.FindByPrincipalID(account.EntityID) == null &&
				tds.ABTemplateRights.FindByTemplateIDPrincipalID(template.EntityID, Group.AllGroupID) != null)
				ds.TemplateRights.Rows.Add(getUsersRow(ds.Principals, account.EntityID), TemplateAccessRightsEnum.Regular);
		}

		private static void addTemplateRecipients(CTemplateDataset ds, params long[][] userIDs)
		{
			// Only makes sure each recipient ID has a principals row; getUsersRow's return value
			// is not used. Null lists are skipped.
			foreach (long[] list in userIDs)
			{
				if (list != null)
				{
					for (int i = 0; i < list.Length; i++)
					{
						getUsersRow(ds.Principals, list[i]);
					}
				}
			}
		}

		private static void addTemplateAttachments(Template template, CTemplateDataset ds)
		{
			TemplateDataSet tds = (TemplateDataSet)template.Data;
			long templateID = tds.ABTemplates[0].TemplateID;
			// Templates with no attachment rows add nothing; the template ID has already been read
			// from the first ABTemplates row.
			if (tds.ABTemplateAttachments == null || tds.ABTemplateAttachments.Rows.Count == 0)
			{
				return;
			}

			foreach (TemplateDataSet.ABTemplateAttachmentsRow attRow in tds.ABTemplateAttachments.Rows)
			{
				long attachmentID = attRow.AttachID;
				Attachment att = AttachmentCache.GetAttachment(attachmentID);
				AttachmentDataSet ADS = (AttachmentDataSet)att.Data;
				string attName = ADS.ABAttachments[0].Name;
				string attNotes = ADS.ABAttachments[0].IsNotesNull() ? null : ADS.ABAttachments[0].Notes;
				string attDisplayText = ADS.ABAttachments[0].IsDisplayTextNull() ? null : ADS.ABAttachments[0].DisplayText;
				int attachType = ADS.ABAttachments[0].AttachType;
				byte[] attData = null;
				// File content is loaded only for direct attachments; other attachment types are
				// sent with null data.
				if (attachType == (int) AttachTypesEnum.DirectAttachment)
				{
					attData = GlobalSettings.Logic.DocLogic.GetAttachmentData(attRow.AttachID);
				}
				ds.TemplateAttachments.Rows.Add(
					templateID,
					attachmentID,
					attName,
					attachType,
					attNotes,
					attData,
					attDisplayText
					);
			}
		}

		private static void AddBestPractice(Template template, CTemplateDataset ds)
		{
			List<TemplatePractice> bestPracticeList = template.GetBestPractice();
			foreach (TemplatePractice bestPractice in bestPracticeList)
			{
				// The three tables are linked by PracticeID, and actions by the ActionID string.
				ds.TemplateBestPractice.AddTemplateBestPracticeRow(bestPractice.PracticeID, (int) bestPractice.Type, bestPractice.Name, bestPractice.Html);
				foreach (TemplatePracticeAction action in bestPractice.Actions)
				{
					ds.BestPracticeActions.AddBestPracticeActionsRow(bestPractice.PracticeID, action.ActionID.ToString(), (int) action.Type);
					foreach (TemplatePracticeActionParameter param in action.Parameters)
					{
						ds.BestPracticeParams.AddBestPracticeParamsRow(action.ActionID.ToString(), (int)param.Type, param.Value);
					}
				}
			}
		}
		
		private static ArrayList addFieldsDetails(Template template, CTemplateDataset ds,
			Principal account, bool isTemplateAdmin, bool isTemplateRegular)
		{
			// Add the template fields
			TemplateFieldsCollection fields = template.Fields;

			// A template with no fields returns an empty order list, and the following steps then
			// add nothing for it.
			if (fields.Count == 0)
				return new ArrayList();

			long[] fieldIDs = new long[fields.Count];
			int fieldIdx = 0;
			foreach (TemplateField field in fields)
				fieldIDs[fieldIdx++] = field.FieldID;
			List<Field> fieldsList = FieldCache.GetFields(fieldIDs);
			ArrayList fieldsOrder = new ArrayList();

			// Order the fields according to dependency
			ArrayList unOrderedFields = new ArrayList();
			Hashtable insertedFields = new Hashtable();
			foreach (Field field in fieldsList)
				unOrderedFields.Add(field);

			// Orders fields so that each lookup parent comes before its children. Each pass moves
			// every field whose parent is 0 or already placed, until none are left.
			while (unOrderedFields.Count > 0)
			{
				int count = 0;
				// Walking backwards lets a field placed earlier in the same pass unblock a field
				// at a lower index. For [A, B(parent A), C(parent B)], pass 1 places A, pass 2
				// places B and pass 3 places C.
				for (int i = unOrderedFields.Count - 1; i >= 0; i--)
				{
					Field field = (Field)unOrderedFields[i];

					if (field.LookupParentID == 0 || insertedFields.ContainsKey(field.LookupParentID))
					{
						count++;
						insertedFields[field.EntityID] = true;
						fieldsOrder.Add(field);
						unOrderedFields.RemoveAt(i);
					}
				}
				// A pass that places nothing means a parent cycle or a parent that is not among
				// the template's fields, and the whole conversion fails with a DataException.
				if (count == 0 && unOrderedFields.Count > 0)
				{
					//There was no single insert - possible circular lookup.

					StringBuilder sb = new StringBuilder("Could not add all fields to CTemplateDataSet. Check for circular references or references not contained in the template. Template is: ");
					sb.Append(template.Name + " (" + template.EntityID + "). Fields are: ");
					foreach (Field field in unOrderedFields)
					{
						sb.Append(field.Name + " (" + field.EntityID + "), ");
					}
					// The substring cuts the trailing ", " left after the last field.
					throw new DataException(sb.ToString(0, sb.Length - 2));
				}
			}

			//Add all fields
			bool canView;
			bool canEdit;
			bool hasAccess;
			foreach (Field field in fieldsOrder)
			{
				// Private fields are visible and editable only to template admins. Admins and
				// regular users both count as having access.
				if (field.IsPrivate)
				{
					canView = canEdit = isTemplateAdmin;
					hasAccess = isTemplateAdmin || isTemplateRegular;
				}
				else
				{
					canView = field.HasRight(account, FieldAccessRightsEnum.View);
					// View right alone also sets canEdit, and any of the three rights sets
					// hasAccess.
					canEdit = canView || field.HasRight(account, FieldAccessRightsEnum.Update);
					hasAccess = canView || canEdit || field.HasRight(account, FieldAccessRightsEnum.Use);
				}

				// Per-template attributes such as key, order, required, usage and enabled come
				// from the template's own entry for the field.
				TemplateField tmpField = template.FieldByID(field.EntityID);
				ds.Fields.Rows.Add(
					tmpField.FieldID,
					field.Name,
					field.Description,
					field.Timestamp,
					field.CreatedOn,
					getUsersRow(ds.Principals, field.CreatedBy),
					getUsersRow(ds.Principals, field.OwnerID),
					GetDSVal(field.Properties.ToXml()),
					(int)field.DataType,
					field.IsPrivate,
					tmpField.IsKey,
					field.LookupParentID == 0 ? DBNull.Value : (object)field.LookupParentID,
					tmpField.SortIndex,
					tmpField.Required,
					(int)tmpField.Usage,
					tmpField.Enabled,
					canView,
					canEdit,
					hasAccess,
					tmpField.IsInfluencing,
					field.IsNumerator,
					field.IsReadOnly,
					field.Extra,
					field.Format
					);

				// Template admin and field admin can get field rights
				if (!field.IsPrivate && canView)
					addFieldRights(field, ds);
			}
			return fieldsOrder;
		}

		private static void addFieldRights(Field field, CTemplateDataset ds)
		{
			// Adds one row per access right, and makes sure each principal is in ds.Principals.
			foreach (FieldRight right in field.AccessRights)
			{
				ds.FieldRights.Rows.Add(field.EntityID, getUsersRow(ds.Principals, right.PrincipalID), (int)right.AccessRight);
			}
		}

		private static void addFieldProperties(ArrayList fields, CTemplateDataset ds)
		{
			foreach (Field field in fields)
			{
				// Writes the field's properties as key and value rows, alongside the XML copy
				// stored in the Fields row.
				foreach (DictionaryEntry prop in field.Properties.ToKeyValueFormat())
				{
					ds.FieldProperties.Rows.Add(field.EntityID, prop.Key, prop.Value);
				}
			}
		}

		/// <summary>
		/// A shared empty array is returned when no list fields exist, so a caller's ref value is
		/// non-null and is not computed again.
		/// </summary>
		private static readonly FieldLookupRelation[] NULL_RELATIONS = new FieldLookupRelation[0];

		private static FieldLookupRelation[] getLookupRelations(List<Template> temps)
		{
			// Collects distinct field IDs across all templates, loads those fields, keeps only
			// List and MultiList ones, and fetches their lookup relations in one call.
			ArrayList fields = new ArrayList();
			foreach (Template temp in temps)
			{
				foreach (TemplateField field in temp.Fields)
				{
					if (!fields.Contains(field.FieldID))
					{
						fields.Add(field.FieldID);
					}
				}
			}
			long[] fieldIDs = new long[fields.Count];
			fields.CopyTo(fieldIDs);
			// The same ArrayList is cleared and reused to hold only the list-type field IDs.
			fields.Clear();
			List<Field> fieldList = FieldCache.GetFields(fieldIDs);

			foreach (Field fld in fieldList)
			{
				switch (fld.DataType)
				{
					case FieldDataTypeEnum.List:
					case FieldDataTypeEnum.MultiList:
						fields.Add(fld.EntityID);
						break;
				}
			}

			if (fields.Count == 0)
				return NULL_RELATIONS;

			fieldIDs = new long[fields.Count];
			fields.CopyTo(fieldIDs);
			return FieldCommands.GetFieldLookupRelations(fieldIDs);
		}

		private static void addLookupValues(ArrayList fieldsOrder, FieldLookupRelation[] relations, CTemplateDataset ds)
		{
			foreach (Field field in fieldsOrder)
			{
				switch (field.DataType)
				{
					case FieldDataTypeEnum.List:
					case FieldDataTypeEnum.MultiList:
						// Finds the first relation for this field with a linear search.
						int i = -1;
						for (int j = 0; j < relations.Length && i == -1; j++)
						{
							if (relations[j].FieldID == field.EntityID)
							{
								i = j;
							}
						}
						// Every list field must have a relation. A caller-supplied array that
						// lacks one makes the whole conversion throw.
						if (i == -1)
						{
							throw new ArgumentException("Failed retrieving field-lookup relations for field " + field.Name + " (" + field.EntityID + ")");
						}

						// ParentLookupID 0 is stored as DBNull in the LookupValues rows below.
						List<LookupValue> lvList = LookupValueCache.GetLookupValues(relations[i].LookupIDs);
						foreach (LookupValue lv in lvList)
						{
							ds.LookupValues.Rows.Add(
								lv.EntityID,
								lv.FieldID,
								lv.SortOrder,
								GetDSVal(lv.ExternalSourceKey),
								lv.Value,
								lv.ParentLookupID == 0 ? DBNull.Value : (object)lv.ParentLookupID,
								lv.Enabled,
								lv.IsDefault
								);
						}
						break;
				}
			}
		}

		private static void addFieldsDefaults(Template temp, CTemplateDataset ds)
		{
			var clientVersion = CommonSessionInfo.GetThreadSession().ClientVersion;
			// Older clients get no FieldsDefaults rows at all.
			if (clientVersion >= versionSupportsFieldsDefaults)
			{
				foreach (TemplateFieldDefaults fieldDefaults in temp.FieldsDefaults)
				{
					ds.FieldsDefaults.Rows.Add(fieldDefaults.ID, fieldDefaults.TemplateID, fieldDefaults.FieldID, fieldDefaults.LookupID,
											   fieldDefaults.CustomFieldID, fieldDefaults.Name, fieldDefaults.Value);
				}
			}
		}

		#endregion

		#region CSettingsDataSet

		public static CSettingsDataSet GetSettingsDataSet()
		{
			// Builds the settings for the session account.
			return GetSettingsDataSet(CommonSessionInfo.GetThreadSession().AccountID);
		}

		public static CSettingsDataSet GetSettingsDataSet(long principalID)
		{
			CSettingsDataSet ds = new CSettingsDataSet();
			var principal = PrincipalCache.GetPrincipal(principalID);
			// addSettings writes the Permissions row with the licence modules, and the module
			// check further down may clear a bit in it.
			addSettings(ds, principal);
			addUserDetailsToSettings(ds, principal);
			addFavoritesToSettings(ds, principal);
			addEmailNotifications(ds, principal);
			// The steps before this one add rows; the rest copy server settings into scalar
			// properties.
			ds.TopDisplayedActivities = GetTopDisplayedActivities();

			// ActionMail server settings
			ds.AllowChangeFromUser = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsBool("AllowChangeFromUser", false);
			ds.AllowSplitItem = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsBool("AllowSplitItem", false);

			// Server settings
			ds.HasCreatorAdminRight = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("HasCreatorAdminRight", false);
			// AllowNonTypeItems comes from the dashboard settings with a default of true, unlike
			// the other values read from ServerSettings.
			ds.AllowNonTypeItems = Dashboard.SettingsModal.Modal.GetServerSettings("AllowNonTypeItems",true);
			ds.GroupFieldID = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("GroupFieldID");
			ds.AttachmentsWhiteList = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("AttachmentsWhiteList");
			ds.SubjectMaxChars = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("SubjectMaxChars", 250);
			ds.ThinClient = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("ThinClient", "");
			ds.UseDateTime = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UseDateTime", false);
			ds.RecurrenceFieldID = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("RecurrenceFieldID");
			ds.RecurrenceIntervalFieldID = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("RecurrenceIntervalFieldID");
			ds.GroupFieldID = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("GroupFieldID");
			ds.RecurrenceDateFieldID = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("RecurrenceDateFieldID");
			ds.StartDateFromDocParent = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsString("StartDateFromDocParent");
			ds.RecipientsFromDocParent = Dashboard.TemplateModal.Modal.GetDefaultSubItemsRecipient();
			ds.CreatorFromDocParent = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsString("CreatorFromDocParent");
			// A value of -1 is the default when no field ID is configured.
			ds.LinearProgressConcurrentPublishFieldID = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("LinearProgressConcurrentPublishFieldID", -1L);
			
			// Remove Excel permission from XL 11 - unless the user is licensed for the Excel Addin
			if (ds.CanExcel)
			{
				// The licence check uses the principal's sub-domain.
				PrincipalItem user = Dashboard.DashboardModal.Modal.GetPrincipal(principalID, false, false);
				bool xlLicensed = AdminConsole.AdminModal.LicenseLogic.IsAddinOK("excel", user.SubDomainID);
				// The Modules bit is cleared only when the sub-domain lacks the add-in licence and
				// the Permissions row and its Modules value are present.
				if (!xlLicensed && ds.Tables["Permissions"] != null && ds.Tables["Permissions"].Rows.Count > 0 && ds.Tables["Permissions"].Rows[0]["Modules"] != null)
				{
					// Clearing the bit leaves all other module flags as they are.
					LicenseSettingsEnum modules = (LicenseSettingsEnum)ds.Tables["Permissions"].Rows[0]["Modules"];
					
					// clear XL 11 permission 
					modules &= ~LicenseSettingsEnum.ExcelEnabled;

					// Return the new modules value
					ds.Tables["Permissions"].Rows[0]["Modules"] = modules;
				}
			}

			// Marks all rows unchanged before the dataset is returned.
			ds.AcceptChanges();
			return ds;
		}

		private static void addSettings(CSettingsDataSet ds, SelraNia.Common.Entities.Principal principal)
		{
			// Each boolean column of the Documents row is one bit tested from the principal's
			// OptionsFlags or DelegatePrivacyFlags.
			ds.UI.AddUIRow(principal.Interface, principal.DateFormat, principal.UseHTMLEditor);
			OptionsFlags options = principal.DefaultTaskOptions;
			DelegatePrivacyFlags delegatePrivacy = principal.DefaultDelegatePrivacy;
			// Both meeting field IDs default to 0 and are cast to int for the row.
			long locationID = GlobalSettings.ServerSettings["SelraNia.Logic.Meeting"].AsLong("LocationFieldID", 0);
			long meetingDateID = GlobalSettings.ServerSettings["SelraNia.Logic.Meeting"].AsLong("MeetingDateFieldID", 0);
			ds.Documents.AddDocumentsRow(
			   principal.CopyFromParent,
			   principal.DefaultTemplateTask,
			   principal.DefaultTemplateDecision,
			   principal.DefaultTemplateMeeting,
			   (options & OptionsFlags.WithAttachments) != 0,
			   (options & OptionsFlags.WithResponse) != 0,
			   (options & OptionsFlags.WithViewDue) != 0,
			   (options & OptionsFlags.WithCViewDue) != 0,
			   principal.PublicReminderTaskCreatedByMe,
			   principal.PrivateReminderTaskIRecieve,
			   principal.PrivateReminderTaskCreatedByMe,
			   (delegatePrivacy & DelegatePrivacyFlags.Internal) != 0,
			   (delegatePrivacy & DelegatePrivacyFlags.External) != 0,
			   (options & OptionsFlags.PublishStatus) != 0,
			   principal.DaysInRecycle,
			   (int)principal.RoleFilter,
			   (int)locationID,
			   (int)meetingDateID,
               (options & OptionsFlags.HideClosed) != 0
			   );
			// Adds one StatusFilter row per status in the principal's filter.
			foreach (StatusEnum recipientStatusFilter in principal.StatusFilter)
				ds.StatusFilter.AddStatusFilterRow((int)recipientStatusFilter);
			// Operations and licence modules are stored as int bitmasks.
			ds.Permissions.AddPermissionsRow(
				principal.AllowChangeInheritFrom,
				principal.CanInviteGuest,
				(int)AccessController.Instance.GetOperations(principal.EntityID),
				(int)LicenseHelper.Instance.GetLicenseModules()
				);
		}

		private static void addUserDetailsToSettings(CSettingsDataSet ds, Principal principal)
		{
			// Principals that are not User instances get null job title and department and the
			// Normal and Web defaults. The inherited-from name is looked up only when InheritsFrom
			// is non-zero.
			User user = principal as User;
			ds.UserDetails.AddUserDetailsRow(
				principal.EntityID,
				principal.Timestamp,
				principal.PrincipalName,
				principal.EmailPrimary,
				user == null? null: user.JobTitle,
				user == null? null: user.Department,
				principal.InheritsFrom == 0 ? null : PrincipalCache.GetPrincipal(principal.InheritsFrom).PrincipalName,
				principal.InheritsFrom,
				principal.IsWorkSpace,
				user == null ? (int)UserTypeEnum.Normal : (int)user.UserType,
				principal.WorkOffline,
				user == null ? (int)UserClientEnum.Web : (int)user.UserClient,
				principal.Signature
				);

			// Generate a list of ALL e-mail addresses for the user
			string[] emailAddressList = principal.Emails;

			// No emails in the collection, abort. Should never occur, but to avoid unhandled exceptions...
			if (emailAddressList == null)
				return;

			// Iterate all e-mail addresses, select all others not being the primary email
			for (int i = 0; i < emailAddressList.Length; i++)
			{
				// Test for alternative e-mail address
				if (!emailAddressList[i].Equals(principal.EmailPrimary))
					ds.AdditionalEmails.AddAdditionalEmailsRow(emailAddressList[i]); // Add alternative e-mail as a subnode under your primary email
			}
		}

		private static void addFavoritesToSettings(CSettingsDataSet ds, Principal principal)
		{
			// Add Favorite templates
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			// Favorite templates are first copied as they are, then each one found in both the
			// table and TemplateCache gets its DocType and CanEdit, where CanEdit means an admin
			// right.
			var favTemps = GlobalSettings.Logic.TemplateLogic.GetFavoriteTemplates();
			addFavoritesToSettings(ds.FavoriteTemplates, favTemps);
			for (int i = 0; i < favTemps.List.Count; i++)
			{
				long favoriteTemplateID = favTemps.List[i].EntityID;
				var temp = ds.FavoriteTemplates.FindByTemplateID(favoriteTemplateID);
				if (temp != null)
				{
					Template template = TemplateCache.GetTemplate(favoriteTemplateID);
					if (template != null)
					{
						temp.DocType = (int)template.DocType;
						temp.CanEdit = template.HasRight(principal, TemplateAccessRightsEnum.Admin, false);
					}
				}
			}


			// Add Favorite searches
			addFavoritesToSettings(ds.FavoriteSearches, GlobalSettings.Logic.SearchLogic.GetFavoriteSearches(session.AccountID));

			// Add Favorite reports
			addFavoritesToSettings(ds.FavoriteReports, ReportLogic.GetFavoriteReports());

			// Both delegate lists pass the session's UserID to decide the manage-folders flag for
			// each delegate.
			addDelegatesToSettings(ds.DelegateOf, session.UserID, GlobalSettings.Logic.PrincipalLogic.GetDelegatedUsers(session.AccountID));
			addDelegatesToSettings(ds.MyDelegates, session.UserID, GlobalSettings.Logic.PrincipalLogic.GetDelegatesNames(session.AccountID));
		}

		private static void addFavoritesToSettings(DataTable favoritesTable, EntityNameDataSet favDS)
		{
			// ItemArray is copied by position, so the target table's columns must match the source
			// list's order.
			foreach (DataRow row in favDS.List.Rows)
				favoritesTable.Rows.Add(row.ItemArray);
		}

		private static void addDelegatesToSettings(DataTable table, long userID, EntityNameDataSet delegates)
		{
			// Each delegate is read from PrincipalCache, and its row holds ID, timestamp, name,
			// primary email and the manage-folders flag.
			foreach (EntityNameDataSet.ListRow row in delegates.List.Rows)
			{
				Principal delegateData = PrincipalCache.GetPrincipal(row.EntityID);
				table.Rows.Add(
					delegateData.EntityID,
					delegateData.Timestamp,
					delegateData.PrincipalName,
					delegateData.EmailPrimary,
					PrincipalLogic.AllowDelegateManageFolders(userID, row.EntityID)
					);
			}
		}
		
		private static void addEmailNotifications(CSettingsDataSet ds, Principal principal)
		{
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			// Delegates get delegate-specific notification options and address only when their
			// client is at least versionSupportsDelegateNotifications.
			bool isDelegate = session.IsDelegate && ClientRequest.Instance.GetClientVersion() >= versionSupportsDelegateNotifications;
			var emailNotificationOptions = isDelegate ? principal.DelegateEmailNotificationOptions : principal.EmailNotificationOptions;
			var emailNotificationAddress = isDelegate ? principal.DelegateNotificationEmailAddress : principal.NotificationEmailAddress;
			// The seven boolean columns are always false; the address and options fill the last
			// two.
			ds.EmailNotification.AddEmailNotificationRow(false,
			                                             false,
			                                             false,
			                                             false,
			                                             false,
			                                             false,
			                                             false,
			                                             emailNotificationAddress,
			                                             (int)emailNotificationOptions
				);
			CommonSessionInfo thread = CommonSessionInfo.GetThreadSession();
			var versionSupportsNewNotifications = NotificationOptionsHelper.VersionSupportsNewNotifications;
			// Clients below the new-notifications version get the single row converted in place by
			// ToOld.
			if (!(thread.ClientVersion >= versionSupportsNewNotifications))
			{
				CSettingsDataSet.EmailNotificationRow emailNotification = ds.EmailNotification[0];
				NotificationOptionsHelper.ToOld(ref emailNotification);
			}
		}

		#endregion

		#region CSearchDataSet

		public static CSearchDataSet[] GetClientSearchDataSet(List<Search> searches)
		{
			return GetClientSearchDataSet(searches, true);
		}
		
		/// <summary>
		/// Builds one CSearchDataSet per search. When checkRunRight is true, searches the user
		/// cannot run are skipped, so the result can be shorter than the input.
		/// </summary>
		public static CSearchDataSet[] GetClientSearchDataSet(List<Search> searches, bool checkRunRight)
		{
			List<CSearchDataSet> searchDataSetsList = new List<CSearchDataSet>(searches.Count);

			foreach (Search search in searches)
			{
				bool canRun = search.CanRun;
				bool canEdit = search.CanEdit;

				// Check search run right if a boolean indicating 'checkRunRight' is set. If true, do not return searches that cannot be run.
				if (checkRunRight && canRun == false)
					continue;

				searchDataSetsList.Add(new CSearchDataSet());

				// All stored values come from the first ABSearches row of the search's data.
				SearchDataSet sds = (SearchDataSet)search.Data;
				CSearchDataSet.SearchRow searchRow = searchDataSetsList[searchDataSetsList.Count - 1].Search.NewSearchRow();

				searchRow.SearchID = sds.ABSearches[0].SearchID;
				searchRow.Name = sds.ABSearches[0].SearchName;
				searchRow.Criterias = sds.ABSearches[0].ABQL;
				searchRow.SearchType = sds.ABSearches[0].SearchType;
				searchRow.CreatedBy = (long)getUsersRow(searchDataSetsList[searchDataSetsList.Count - 1].Principals, sds.ABSearches[0].CreatedBy);
				searchRow.CreatedByDelegate = (long)getUsersRow(searchDataSetsList[searchDataSetsList.Count - 1].Principals, sds.ABSearches[0].CreatedByDelegate);
				searchRow.CreatedOn = sds.ABSearches[0].CreatedOn;
				object ownerRowID = getUsersRow(searchDataSetsList[searchDataSetsList.Count - 1].Principals, sds.ABSearches[0].OwnerID);
				if (ownerRowID is long)
				{
					searchRow.OwnerID = (long)ownerRowID;
				}
				searchRow.CrossData = (int)search.CrossData;
				searchRow.TStamp = sds.ABSearches[0].TStamp;
				searchRow.CanEdit = canEdit;
				// Delete permission mirrors edit permission.
				searchRow.CanDelete = canEdit;
				searchRow.CanUse = canRun;

				searchDataSetsList[searchDataSetsList.Count - 1].Search.AddSearchRow(searchRow);

				// Rights rows are sent only to users who can edit the search.
				if (canEdit)
				{
					foreach (SearchPrincipal sp in search.SearchPrincipals)
					{
						searchDataSetsList[searchDataSetsList.Count - 1].Rights.Rows.Add(
							getUsersRow(searchDataSetsList[searchDataSetsList.Count - 1].Principals, sp.PrincipalID),
							search.DirectRight(sp.PrincipalID));
					}
				}
				
				// Runs before the directives. Hierarchy principals added later are therefore
				// filled in directly rather than by this call.
				PopulateUsers(searchDataSetsList[searchDataSetsList.Count - 1].Principals);

				//Create directives
				if (search[CommonSessionInfo.GetThreadSession().AccountID] != null)
				{
					// Directives are read from the session account's own entry for this search, in
					// the form name=value joined by '#'.
					string directivesString = search[CommonSessionInfo.GetThreadSession().AccountID].Directives;

					if (directivesString != null && directivesString.Trim().Length > 0)
					{
						// Empty entries are dropped, so "##" or a trailing '#' is accepted.
						string[] directives = directivesString.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
						foreach (string directive in directives)
						{
							// The split is at the first '=', so a value can itself contain '='.
							int indexOf = directive.IndexOf('=');
							if (indexOf == -1)
								throw new Exception(string.Format("Directive doesn't contain '{0}'.", '='));

							string name = directive.Substring(0, indexOf);
							string value = directive.Substring(indexOf + 1);

							// An empty name or value, or a name not in the Directives enum, throws
							// and aborts the whole call.
							if (string.IsNullOrEmpty(name))
								throw new Exception("Empty directive name.");
							if (string.IsNullOrEmpty(value))
								throw new Exception("Empty directive value.");
							// Enum.IsDefined matches the exact, case-sensitive member name.
							if (!Enum.IsDefined(typeof(SelraNia.Common.ABQL.ReservedWords.Directives), name))
								throw new Exception(string.Format("Unknown directive: '{0}'.", name));

							SelraNia.Common.ABQL.ReservedWords.Directives directiveName = (SelraNia.Common.ABQL.ReservedWords.Directives) Enum.Parse(typeof (SelraNia.Common.ABQL.ReservedWords.Directives), name);

							switch (directiveName)
							{
								case SelraNia.Common.ABQL.ReservedWords.Directives.SearchWorkSpace:
									foreach (string folder in value.Split(new char[] {','}))
									{
										// Entries are parsed with long.Parse without removing
										// empty entries, so a trailing comma or a non-numeric
										// entry throws FormatException.
										long folderID = long.Parse(folder);
										// The Select check keeps folder IDs distinct: "5,5" gives
										// one FolderFilter row.
										if (searchDataSetsList[searchDataSetsList.Count - 1].FolderFilter.Select(("FolderID = " + folderID)).Length == 0)
											searchDataSetsList[searchDataSetsList.Count - 1].FolderFilter.AddFolderFilterRow(folderID);
									}
									break;
								case SelraNia.Common.ABQL.ReservedWords.Directives.SearchHierarchy:
									foreach (string hierarchyID in value.Split(new char[] {','}))
									{
										long hierarchyPrincipalID = long.Parse(hierarchyID);
										CSearchDataSet.PrincipalsRow principalsRow =
											searchDataSetsList[searchDataSetsList.Count - 1].Principals.FindByPrincipalID(hierarchyPrincipalID);
										// A principal not yet in the table is added with its
										// details filled from GetValidPrincipal; Department and
										// JobTitle are set only for users.
										if (principalsRow == null)
										{
											principalsRow = searchDataSetsList[searchDataSetsList.Count - 1].Principals.NewPrincipalsRow();
											Principal hierarchyPrincipal = PrincipalLogic.GetValidPrincipal(hierarchyPrincipalID);
											User user = hierarchyPrincipal as User;
											principalsRow.PrincipalID = hierarchyPrincipal.EntityID;
											principalsRow.PrincipalType = (int)hierarchyPrincipal.PrincipalType;
											principalsRow.PrincipalName = hierarchyPrincipal.PrincipalName;
											principalsRow.Email = hierarchyPrincipal.EmailPrimary;
											principalsRow.TStamp = hierarchyPrincipal.Timestamp;
											if (user != null)
											{
												principalsRow.Department = user.Department;
												principalsRow.JobTitle = user.JobTitle;
											}
											searchDataSetsList[searchDataSetsList.Count - 1].Principals.AddPrincipalsRow(principalsRow);
										}
										searchDataSetsList[searchDataSetsList.Count - 1].HierarchyFilter.AddHierarchyFilterRow(principalsRow);
									}
									break;
								// Any other defined directive that has no case here throws
								// NotImplementedException.
								default:
									throw new NotImplementedException(string.Format("'{0}' directive isn't implemented.", name));
							}

						}
					}
				}
				// Runs last, after the criteria and principals are in place, and rewrites the
				// stored criteria.
				convertIDsToEmails(searchDataSetsList[searchDataSetsList.Count - 1]);
			}

			return searchDataSetsList.ToArray();
		}

		private static void convertIDsToEmails(CSearchDataSet searchCDS)
		{
			SearchInformation searchInfo = new SearchInformation(searchCDS);
			// Only simple searches with a where-user criterion, and advanced criteria on Principal
			// fields whose operator does not take a constant value, are rewritten.
			if (searchInfo.SimpleSearchExists && searchInfo.SimpleSearchInfo.WhereUserInCriteriaExists)
			{
				// Simple search with a where-user in
				string whereUsers = searchInfo.SimpleSearchInfo.SelectedWhereUsers;
				string[] users = whereUsers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				users = convertIDsToEmails(users);
				searchInfo.SimpleSearchInfo.SetWhereUserInCriteria(string.Join(",", users), searchInfo.SimpleSearchInfo.SelectedWhereUserInValues);
			}
			if (searchInfo.AdvancedSearchExists)
			{
				foreach (var criteria in searchInfo.AdvancedSearchInfo.CriteriaCollection)
				{
					if (criteria.FieldDataType == FieldDataTypeEnum.Principal && !criteria.OperatorInformation.IsValueConstant)
					{
						//advanced search with principal criteria and users values
						string[] users = criteria.CriteriaValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
						users = convertIDsToEmails(users);
						criteria.CriteriaValue = string.Join(",", users);
					}
				}
			}
			// After Save, Criterias is overwritten with the XML of SimpleSearchInfo.DataSource.
			searchInfo.Save();
			searchInfo.DataSource.Search[0].Criterias = searchInfo.SimpleSearchInfo.DataSource.GetXml();
		}

		private static string[] convertIDsToEmails(string[] users)
		{
			// Changes the array in place and returns it. Entries that are not numeric, or whose
			// principal is not cached, stay unchanged, so "17,abc" becomes "<email of 17>,abc".
			for (int i = 0; i < users.Length; i++)
			{
				//if the where-user criteria value is an actual ID, we need to convert the ID to the user's email to resolve the search as intended (ACTIONDEV-614).	
				long userID;
				if (long.TryParse(users[i], out userID))
				{
					Principal user = PrincipalCache.GetPrincipal(userID);
					if (user != null)
						users[i] = user.EmailPrimary;
				}
			}
			return users;
		}
		#endregion

		#region ReportDataSet
		
		public static ReportDataSet[] GetClientReportDataSet(List<Report> reports)
		{
			// Null input gives null rather than an empty array.
			if (reports == null)
				return null;

			List<ReportDataSet> reportDataSetsList = new List<ReportDataSet>(reports.Count);

			foreach (Report report in reports)
			{
				bool canRun = report.CanRun;
				bool canEdit = report.CanEdit;

				// Reports the user cannot run are always skipped; there is no flag to turn this
				// off as there is for searches.
				if (!canRun) continue; //ACTIONDEV-701 don't return reports user doesn't
				//have rights to run

				reportDataSetsList.Add(new ReportDataSet());

				// The stored values come from the first ABReports row of the report's data.
				ReportDBDataSet rds = (ReportDBDataSet)report.Data;
				ReportDataSet.ABReportsRow reportRow = reportDataSetsList[reportDataSetsList.Count - 1].ABReports.NewABReportsRow();

				reportRow.ReportID = rds.ABReports[0].ReportID;
				reportRow.Name = rds.ABReports[0].ReportName;
				reportRow.Criterias = rds.ABReports[0].Criterias;
				reportRow.LayoutType = rds.ABReports[0].ReportType;
				reportRow.CreatedBy = (long)getUsersRow(reportDataSetsList[reportDataSetsList.Count - 1].Principals, rds.ABReports[0].CreatedBy);
				reportRow.CreatedByDelegate = (long)getUsersRow(reportDataSetsList[reportDataSetsList.Count - 1].Principals, rds.ABReports[0].CreatedByDelegate);
				reportRow.CreatedOn = rds.ABReports[0].CreatedOn;
				object ownerRowID = getUsersRow(reportDataSetsList[reportDataSetsList.Count - 1].Principals, rds.ABReports[0].OwnerID);
				if (ownerRowID is long)
				{
					reportRow.OwnerID = (long)ownerRowID;
				}
				reportRow.TStamp = rds.ABReports[0].TStamp;
				reportRow.CanEdit = canEdit;
				reportRow.CanDelete = canEdit;
				reportRow.CanUse = canRun;
				reportRow.ResponseColumn = report.ResponseColumn;
				reportRow.StatusColumn = report.StatusColumn;

                // The Fields column holds XML that ReadXml loads into ReportFields, so it must
                // match that table's schema.
                using (StringReader reader = new StringReader(rds.ABReports[0].Fields))
				{
					reportDataSetsList[reportDataSetsList.Count - 1].ReportFields.ReadXml(reader);
					reader.Close();
				}

				reportDataSetsList[reportDataSetsList.Count - 1].ABReports.AddABReportsRow(reportRow);
			
                // Rights rows are sent only to users who can edit the report.
                if (canEdit)
				{
					foreach (ReportDBDataSet.ABReportPrincipalsRow reportPrincipal in rds.ABReportPrincipals)
					{
						reportDataSetsList[reportDataSetsList.Count - 1].Rights.Rows.Add(
							getUsersRow(reportDataSetsList[reportDataSetsList.Count - 1].Principals, reportPrincipal.PrincipalID),
							reportPrincipal.AccessRight
							);
					}
				}
				
				PopulateUsers(reportDataSetsList[reportDataSetsList.Count - 1].Principals);

				// Marks all rows unchanged after the principals have been filled in.
				reportDataSetsList[reportDataSetsList.Count - 1].AcceptChanges();
			}

			return reportDataSetsList.ToArray();
		}
		#endregion

		#region Misc utility methods

		/// <summary>
		/// Creates a new data context. Should be placed in a using statement.
		/// </summary>
		/// <returns>DataContext</returns>
		public static Database GetDB()
		{
			// Passes false to the dashboard web modal and returns its Database.
			return Dashboard.WebModal.Modal.GetDB(false);
		}

		public static List<ColumnItem> GetReportColumns(long reportID)
		{
			Database context = DataUtil.GetDB();
			// NPoco binds @ parameters by property name, so the anonymous property must keep the
			// same name as the placeholder in the SQL.
			var reportParams = new { PeportID = reportID };
			string sql = "SELECT * FROM GetReportsColumns(@PeportID)";
			var columns = context.Fetch<ColumnItem>(sql, reportParams);
			return columns;
		}
		
		/// <summary>
		/// Gets the users EmailPrimary and PrincipalName and LastTimestemp.
		/// </summary>
		/// <param name="userTable">EntityNameDataSet.UserDataTable</param>
		public static void PopulateUsers(
			DataTable userTable)
		{
			// Column 0 of every row must hold a long principal ID. The other columns are set by
			// name, so the table needs TStamp, PrincipalName, PrincipalType and Email, and
			// JobTitle and Department for users.
			long[] userIDs = new long[userTable.Rows.Count];
			for (int i = 0; i < userIDs.Length; i++)
			{
				userIDs[i] = (long)userTable.Rows[i][0];
			}
			// All principals are fetched in one batched call; each row then finds its own with a
			// linear Find.
			var users = PrincipalCache.GetPrincipals(userIDs);

			foreach (DataRow row in userTable.Rows)
			{
				// Rows whose principal is not found keep their DBNull values.
				Principal principal = users.Find(x => x.EntityID == (long)row[0]);
				if (principal != null)
				{
					row["TStamp"] = principal.Timestamp;
					// Principal 0 is named from the SystemName setting, which falls back to the
					// assembly's product name.
					row["PrincipalName"] = principal.EntityID == 0
						? GlobalSettings.ServerSettings["SelraNia.Server"].AsString("SystemName",
						                                                             AssemblyData.Instance.Product)
						: principal.PrincipalName;
					row["PrincipalType"] = (int)principal.PrincipalType;
					// A failure reading the email is logged, and the row keeps its other values.
					try
					{
						row["Email"] = principal.EmailPrimary;
					}
					catch (Exception ex)
					{
						Log.GetLog().Error("Error in retrieving email for principal: " + principal.EntityID, ex);
					}

					if (principal is User) //handles the designated user entity, the rest of the principals simply doesn't have this column,
					//but are still recognized by their TStamp and PrincipalName
					{
						User user = (User)principal; //ACTIONDEV-99 when encyrypting the user name, we must be able to decrypt error.
						row["JobTitle"] = user.JobTitle;
						row["Department"] = user.Department;
					}
				}
			}
		}

		/// <summary>
		/// Makes sure the user table has a row for the given user and returns the user ID.
		/// </summary>
		private static object getUsersRow(DataTable userTable, long userID)
		{
			// Rows.Find needs a primary key on the ID column. The new row holds the ID and six
			// DBNulls, so the table needs at least seven columns.
			DataRow row = userTable.Rows.Find(userID);
			if (row == null)
			{
				userTable.Rows.Add(userID, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
			}
			// Always returns the boxed ID that was passed in, whether or not a row was added.
			return userID;
		}

		/// <summary>
		/// Gets the users/groups ID and Name and Email
		/// </summary>
		/// <param name="ds"></param>
		/// <param name="userTable"></param>
		/// <param name="userIDCol"></param>
		/// <param name="addressCol"></param>
		/// <param name="nameCol"></param>
		public static void ResolveUsers(DataSet ds, DataTable userTable, DataColumn userIDCol, DataColumn addressCol, DataColumn nameCol)
		{
			// Same as the full overload, without any ID lists to translate.
			ResolveUsers(ds, userTable, userIDCol, addressCol, nameCol, null);
		}

		/// <summary>
		/// Example: a row with temporary ID -3 and an email that resolves to principal 42. Row 42
		/// is added to the user table, child columns holding -3 become 42, and a list "5,-3"
		/// becomes "5,42". The temporary rows themselves stay in userTable.
		/// </summary>
		public static void ResolveUsers(
			DataSet ds,
			DataTable userTable,
			DataColumn userIDCol,
			DataColumn addressCol,
			DataColumn nameCol,
			List<string> userIDLists)
		{
			// Verify the program now requires a userIDCol, addressCol must be unique since it is the row index of the temporary id. Throws an error if duplicated e-mails occurs.
			HybridDictionary tempIDsByAddresses = new HybridDictionary(userTable.Rows.Count);

			// Temporary hack until we have the parent PrincipalID unique for all sub items
			HybridDictionary tempIDsByNames = new HybridDictionary(userTable.Rows.Count);

			foreach (DataRow row in userTable.Rows)
			{
				// Continue if row is deleted
				if (row.RowState == DataRowState.Deleted)
					continue;

				// The ID column must hold long values, or this cast throws.
				long userID = (long)row[userIDCol];

				// If not, its go till now since we assume that the programmer refers to the temp. user ID will ALWAYS will
				// be negative and have the email filled in. This requirement should be checked in all tables referring to the user id as their index.
				if (userID < 0)
				{
					// Two temporary rows with the same email would be ambiguous, so the method
					// throws.
					if (tempIDsByAddresses.Contains(row[addressCol]))
						throw new Exception("User's table includes two negative numbers with the same Email - NOT VALID");
					tempIDsByAddresses[row[addressCol]] = userID;
					if (nameCol != null)
						tempIDsByNames[userID] = row[nameCol];
				}	
			}
			// Do nothing if all e-mails are valid
			if (tempIDsByAddresses.Count == 0)
				return;

			// Resolve the user id's of all e-mails in the main user table. Throw UNKNOWN_USERS exception if all the Emails
			// could not be resolved (i.e. not included in the Active Directory).

			tempIDsByAddresses = resolveAddresses(tempIDsByAddresses);

			// Merge users in the user table to store a unique list of users
			object[] rowValues = new object[userTable.Columns.Count];
			// Column 0 is set for each new row and every other column is DBNull. Rows.Add copies
			// the values, so the array can be reused.
			for (int i = 1; i < rowValues.Length; i++)
				rowValues[i] = DBNull.Value;

			// After resolveAddresses the dictionary is keyed by temporary ID with real IDs as
			// values, not keyed by email. Two temporary IDs that resolve to the same principal add
			// only one row.
			foreach (long userID in tempIDsByAddresses.Values)
			{
				if (userTable.Rows.Find(userID) == null)
				{
					rowValues[0] = userID;
					userTable.Rows.Add(rowValues);
				}
			}
			
			// Maps each child table to the columns that reference userTable through a
			// DataRelation.
			HybridDictionary tables = collateRelatedColumns(ds, userTable);

			foreach(DictionaryEntry table in tables)
				replaceReferences((DataTable)table.Key, (ArrayList)table.Value, tempIDsByAddresses);

			translateIDLists(userIDLists, tempIDsByAddresses);
		}

		/// <summary>
		/// Resolves temporary user ID's to real ID's by the users' email addresses.
		/// </summary>
		/// <returns>A dictionary of the real ID's keyed by the temporary ID's.</returns>
		private static HybridDictionary resolveAddresses(HybridDictionary tempIDsByAddresses)
		{
			// Each email is looked up with PrincipalByEmail(…, false). All unknown emails are
			// collected and thrown together in one ResolveException, so no partial mapping is
			// returned.
			HybridDictionary IDsByAddresses = new HybridDictionary(tempIDsByAddresses.Count);

			ArrayList unknownEmails = new ArrayList();

			foreach(DictionaryEntry entry in tempIDsByAddresses)
			{
				if (entry.Key != null)
				{
					Principal principal = GlobalSettings.Logic.PrincipalLogic.PrincipalByEmail((string) entry.Key, false);
					if (principal == null)
						unknownEmails.Add(entry.Key);
					else
					{
						// The result is keyed by the temporary ID, which is the value in the input
						// dictionary.
						IDsByAddresses[entry.Value] = principal.EntityID;
					}
				}
			}

			if (unknownEmails.Count > 0)
			{
				string[] users = new string[unknownEmails.Count];
				unknownEmails.CopyTo(users);
				throw new ResolveException(users);
			}
			return IDsByAddresses;
		}

		// child table -> list of child columns related to the given table
		private static HybridDictionary collateRelatedColumns(DataSet ds, DataTable table)
		{
			// Only the first child column of each relation is collected. A child table with
			// several relations to the user table lists all of their columns.
			HybridDictionary relationTables = new HybridDictionary();
			foreach (DataRelation rel in ds.Relations)
			{
				if (rel.ParentTable == table)
				{
					ArrayList columns = (ArrayList)relationTables[rel.ChildTable];
					if (columns == null)
					{
						columns = new ArrayList();
						relationTables[rel.ChildTable] = columns;
					}
					columns.Add(rel.ChildColumns[0]);
				}
			}
			return relationTables;
		}

		/// <summary>
		/// Rows whose new ID breaks a constraint are collected and removed after the loop, because
		/// removing rows inside the foreach would break the enumeration.
		/// </summary>
		private static void replaceReferences(DataTable table, ArrayList columns, HybridDictionary translation)
		{
			List<DataRow> rowsToRemove = new List<DataRow>();
			foreach (DataRow row in table.Rows)
			{
				// continue if row is deleted
				if (row.RowState == DataRowState.Deleted)
					continue;

				foreach (DataColumn col in columns)
				{
					// The lookup matches boxed long values, so the column must hold long IDs.
					if (translation.Contains(row[col]))
					{
						try
						{
							row[col] = translation[row[col]];
						}
						catch (ConstraintException ex)
						{
							Log.GetLog().Warn(string.Format("Duplicate row in [{0}] table.", table.TableName), ex);
							rowsToRemove.Add(row);
						}
					}
				}
			}
			foreach (DataRow row in rowsToRemove)
			{
				table.Rows.Remove(row);
			}
		}

		private static void translateIDLists(List<string> idLists, HybridDictionary translation)
		{
			// Only lists that contain '-' are parsed. Every negative ID in them must have a
			// translation entry, because unboxing a missing entry throws.
			if (idLists != null)
			{
				for (int x = 0; x < idLists.Count; x++)
				{
					// Translate id's of the ID-Lists
					if (idLists[x] != null && idLists[x].Contains("-"))
					{
						long[] ids = UtilitiesFormat.CommaSeperatedLongsToArray(idLists[x]);
						for (int i = 0; i < ids.Length; i++)
							ids[i] = ids[i] < 0 ? (long)translation[ids[i]] : ids[i]; // Filter negative id's, and replace with the translated id
						idLists[x] = UtilitiesFormat.ArrayToString(ids);
					}
				}
			}
		}

		public static long[] ConvertEntityIDDataSetToLong(EntityIDDataSet ds)
		{
			// Copies the IDs in row order.
			long[] docIDs = new long[ds.IDS.Rows.Count];
			int idsCount = 0;
			foreach (EntityIDDataSet.IDSRow row in ds.IDS.Rows)
				docIDs[idsCount++] = row.EntityID;
			return docIDs;
		}

		public static void VerifyDate(DateTime date)
		{
			// Both bounds are exclusive: a date exactly equal to MinSqlDate or MaxSqlDate is
			// rejected.
			if (date <= MinSqlDate || date >= MaxSqlDate)
				throw new ArgumentException(string.Format("Value {0} is invalid, must between {1} and {2}.", date, MinSqlDate, MaxSqlDate));
		}

		#region get values to DataSet

		public static object GetDSVal(object val)
		{
			// Only null becomes DBNull. Marker values such as NULL_FLOAT or Entity's null date
			// pass through unchanged, which is why dates use GetDSDate instead.
			return (val != null) ? val : DBNull.Value;
		}

		public static object GetDSDate(DateTime? date)
		{
			if (date == null)
				return DBNull.Value;
				
			// Both null and Entity's null date become DBNull; any other date is returned boxed.
			return Entity.IsNullDate(date.Value) ? DBNull.Value : (object)date;
		}

		public static object GetDBArray(Array array)
		{
			// Null or empty arrays give DBNull, and arrays with more than one dimension throw.
			if (array == null || array.Length == 0)
				return DBNull.Value;

			if (array.Rank > 1)
				throw new NotSupportedException("Multidimensional arrays are not supported.");

			List<string> list = new List<string>(array.Length);
			for (int i = 0; i < array.Length; i++)
			{
				object value = array.GetValue(i);
				string stringValue;
				if (value == null)
				{
					stringValue = string.Empty;
				}
				else if (value is string)
				{
					stringValue = (string)value;
				}
				else if (value is bool)
				{
					// Example: [true, an enum member with underlying value 2, null, "x"] gives
					// "1\t2\t\tx".
					stringValue = ((bool)value) ? "1" : "0"; // avoid locale issues
				}
				else if (value is Enum)
				{
					// Converting to the underlying type writes the enum's number rather than its
					// member name.
					stringValue = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())).ToString();
				}
				else
				{
					stringValue = value.ToString();
				}
				list.Add(stringValue);
			}

			// Other values use ToString, which follows the current culture for types that format
			// by culture.
			return string.Join(DataUtil.DbArraySeparator, list.ToArray());
		}

		#endregion

		#region DirtyTable

		public static void DirtyTable(DataTable table)
		{
			// Marks unchanged rows as Added so they are treated as inserts. Rows already Added,
			// Modified or Deleted are left alone, since SetAdded works only on unchanged rows.
			foreach (DataRow row in table.Rows)
			{
				if (row.RowState == DataRowState.Unchanged)
					row.SetAdded();
			}
		}

		public static bool HasRowState(DataTable table, DataRowState state)
		{
			// Returns true at the first row in the given state; an empty table gives false.
			foreach (DataRow row in table.Rows)
			{
				if (row.RowState == state)
					return true;
			}
			return false;
		}

		public static bool HasDirtyRow(DataTable table)
		{
			// Any row that is Added, Modified or Deleted counts as dirty; an empty table gives
			// false.
			foreach (DataRow row in table.Rows)
			{
				if (row.RowState != DataRowState.Unchanged)
					return true;
			}
			return false;
		}

		#endregion
		
		private static DateTime GetCompletionDate(long accountID, Doc doc)
		{
			// Decisions and other types keep NULL_DATE, which GetDSDate turns into DBNull.
			DateTime completionDate = Entity.NULL_DATE;
			switch (doc.DocType)
			{
				case DocTypeEnum.Task:
					// A Task uses the user's own completion date when that user has completed it.
					if (doc.UserStatus(accountID) == StatusEnum.Complete)
						completionDate = doc.UserStatusDate(accountID);

					// Otherwise, for a completed Task, the latest StatusDate among completed
					// principals is used: recipients done on day 3 and day 5 give day 5.
					if (doc.Status == StatusEnum.Complete && completionDate == Entity.NULL_DATE)
					{
						// Recipients.

						foreach (DocPrincipal docPrincipal in doc.DocPrincipals)
						{
							if (doc.UserStatus(docPrincipal.PrincipalID) == StatusEnum.Complete &&
								docPrincipal.StatusDate > completionDate)
								completionDate = docPrincipal.StatusDate;
						}
					}
					break;
				case DocTypeEnum.Meeting:
					// For a Meeting, the completion date is always its EndDate.
					completionDate = ((Meeting)doc).EndDate;
					break;
			}
			return completionDate;
		}

		public static int GetTopDisplayedActivities()
		{
			// Read from the server settings on every call, with -1 when the setting is absent.
			return GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsInt("TopDisplayedActivities", -1);
		}
		#endregion
	}
}
