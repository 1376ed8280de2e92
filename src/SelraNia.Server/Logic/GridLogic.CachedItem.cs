/*
 * Fills in extra per-document data on lists of grid Items that were already built elsewhere, as
 * one part of GridLogic. For cached items it adds access-based chart type, status, read flag and
 * tracked-field changes; other methods add parent folder IDs, scheduled dates, attachments with
 * their permissions and locks, and document principal rows. Most methods follow the same pattern:
 * join the IDs into a comma string (using "-1" when there are none), build SQL through a helper,
 * fetch rows with NPoco, index them by key in a local dictionary, and then set properties on the
 * matching items in place. Items with no matching rows are left unchanged, and the methods share
 * no state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Logic;
using SelraNia.Shared;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Forms;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Entities.TopSql;

namespace SelraNia.Server.Logic
{
	public partial class GridLogic : BaseModal
	{
		/// <summary>
		/// Changes the items already in res in place rather than building new ones; only items
		/// whose DocID appears in the query result are touched.
		/// </summary>
		private void GetMissingPropertiesForCachedItem(long delegateID, ViewItem view, List<long> cachedIds, ref List<Item> res)
		{
			NPoco.Database db = base.GetDB(false);

            // The IDs travel as one comma string that GetNewLongArrayEx splits back into rows on
            // the server, e.g. cachedIds {12, 40} gives "12,40". The same object is reused later
            // for the tracked-field query.
            object param = new
            {
                idsToFetch = string.Join(",", cachedIds),
                delegateID = delegateID
            };

			// "@@" is NPoco's escape for a literal "@", so these become T-SQL local variables, not
			// parameters. ChartType codes: admin with TO/CC and no rights at all both give 0,
			// admin alone gives 1, TO/CC alone gives 3. #ProcessManagers gives access right 1 to
			// each principal listed in the document template's ProcessManagers who holds one of
			// the four roles. It is created in both branches, so the closing DROP always finds it.
			string sql = @";
                        DECLARE @@TaskFormMeAndToMe BIGINT = 0
                        DECLARE @@TaskFormMe BIGINT = 1
                        DECLARE @@TaskToMe BIGINT = 3

                        SELECT Value AS [Role]
                        INTO #Roles
                        FROM dbo.GetStringArrayEx('Administrator,Power,Pro,LocalAdministrator',',')

                        SELECT iTEM AS DocID
                        INTO #Ids
                        FROM dbo.GetNewLongArrayEx(@idsToFetch,',')

	                        SELECT D.DocID, PM.Value AS PrincipalID, 1 AS AccessRight, null AS SortIndex, 1 AS IsProcessManager
                        INTO #ProcessManagers
                        FROM [dbo].[ABDocs] D
                        INNER JOIN [dbo].[ABTemplates] T ON D.CustomTemplateID = T.TemplateID
                        CROSS APPLY dbo.GetLongArrayEx(T.ProcessManagers, ',') PM
                        INNER JOIN [dbo].[netsqlazman_AuthorizationsTable] (NOLOCK) AT ON CAST(AT.objectSid AS BIGINT) = PM.Value --ds
                        INNER JOIN [dbo].[netsqlazman_ItemsTable] (NOLOCK) IT ON IT.ItemId = AT.ItemId
                        INNER JOIN #Roles R ON R.Role = IT.Name
                        INNER JOIN #Ids ids ON ids.DocID = D.DocID
                        WHERE PM.Value IS NOT NULL

                        SELECT 
                                D.DocID
		                        ,CASE
			                        WHEN DR.IsAdmin = 1 AND (DR.IsTO = 1 OR DR.IsCC = 1) THEN @@TaskFormMeAndToMe
			                        WHEN DR.IsAdmin = 1 THEN @@TaskFormMe
			                        WHEN DR.IsTO = 1 OR DR.IsCC = 1 THEN @@TaskToMe
                                    ELSE 0
		                        END AS ChartType
		                        ,CASE
				                        WHEN (DR.IsCC = 1 OR DR.IsAdmin = 1) THEN DS.GridStatus
				                        ELSE ISNULL(US.GridStatus,D.Status)
			                        END AS Status
		                        ,ISNULL(DP.FolderID,100) AS FolderID
		                        ,ISNULL(DP.IsRead,1) AS IsRead
                        FROM #Ids Ids
                        INNER JOIN dbo.ABDocs (NOLOCK) D ON D.DocID = Ids.DocID
		                        LEFT JOIN 
		                        (
			                        SELECT 
				                        A.DocID
				                        ,A.PrincipalID
				                        ,A.IsProcessManager
				                        ,CASE 
					                        WHEN A.[1] = 1 THEN 1
					                        WHEN A.[2] = 2 THEN 2
					                        WHEN A.[3] = 3 THEN 3
					                        ELSE 0
				                        END AS AccessRight
				                        ,CASE 
					                        WHEN A.[1] = 1 THEN 1
					                        ELSE 0 
				                        END AS IsAdmin
				                        ,CASE 
					                        WHEN A.[2] = 2 THEN 1
					                        ELSE 0 
				                        END AS IsTO
				                        ,CASE 
					                        WHEN A.[3] = 3 THEN 1
					                        ELSE 0 
				                        END AS IsCC

			                        FROM
			                        (
				                        ";
			// The process-manager union is added only when at least one template returned for the
			// delegate has ProcessManagers set. Otherwise rights come from ABDocRights alone and
			// IsProcessManager is fixed at 0.
			IEnumerable<Template> templates =
				TemplateModal.Modal.GetTemplates(delegateID, false, false).Templates;
			bool hasProcessManager = templates.Where(t => !string.IsNullOrEmpty(t.ProcessManagers)).Count() > 0;
			if (hasProcessManager)
			{
					// ABDocRights admin rows (right 1) are kept only for principals who are not
					// already process managers of that document, so such a principal's admin right
					// comes from #ProcessManagers with IsProcessManager = 1.
					sql += @"SELECT DocID, PrincipalID, AccessRight, IsProcessManager
				                        FROM #ProcessManagers
				                        UNION
				                        SELECT DR.DocID, DR.PrincipalID, DR.AccessRight, ISNULL(PM.IsProcessManager , 0)
				                        FROM [dbo].[ABDocRights] DR
				                        LEFT JOIN #ProcessManagers PM ON PM.DocID = DR.DocID and PM.PrincipalID = DR.PrincipalID
				                        WHERE DR.AccessRight != 1 OR (DR.AccessRight = 1 AND (PM.IsProcessManager IS NULL or PM.IsProcessManager = 0))
                                    ";
			}
			else
			{
				sql += @"SELECT DocID, PrincipalID, AccessRight, 0 AS IsProcessManager
				                        FROM [dbo].[ABDocRights]
                                    ";
			}
// PIVOT turns one row per right into columns [1], [2], [3] for each DocID, PrincipalID and
// IsProcessManager; e.g. rights 2 and 3 give IsTO = 1, IsCC = 1, AccessRight 2 and ChartType 3.
// Because of the LEFT JOIN, a document where the delegate has no rights still returns a row:
// ChartType 0, D.Status (no DP row matches), FolderID 100 and IsRead 1.
sql +=					@") DR
			                        PIVOT (AVG (DR.AccessRight) FOR DR.AccessRight IN ([1], [2], [3])) AS A
		                        ) DR ON DR.DocID = D.DocID AND DR.PrincipalID = @DelegateID
		                        LEFT JOIN dbo.ABDocPrincipals (NOLOCK) DP ON DP.DocID = D.DocID AND DP.PrincipalID = DR.PrincipalID	
		                        LEFT JOIN dbo.ABTasks (NOLOCK) T ON T.DocID = D.DocID
		                        LEFT JOIN dbo.ABMeetings (NOLOCK) M ON M.DocID = D.DocID
                                LEFT JOIN LUDocs_Status DS ON DS.Status = D.Status
		                        LEFT JOIN LUDocs_Status US ON US.Status = DP.UserStatus

                        DROP TABLE #Ids
                        DROP TABLE #Roles
                        DROP TABLE #ProcessManagers";
			List<dynamic> extendedData = db.Fetch<dynamic>(sql, new object[]
			{
				param
			});
			using (List<dynamic>.Enumerator enumerator = extendedData.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					dynamic data = enumerator.Current;
					// FindLast means only the last item with this DocID in res is updated. If the
					// query returns several rows for one document, the later rows overwrite the
					// earlier ones.
					Item item = res.FindLast(delegate(Item i)
					{
						return i.DocID == data.DocID;
					});
					if (item != null)
					{
						item.ChartType = (int)data.ChartType;
						item.Status = (int)data.Status;
						item.IsRead = (bool)data.IsRead;
						// Only status 8 copies StatusDate into EndDate; for other statuses EndDate
						// keeps whatever value it had.
						if (item.Status == 8)
						{
							item.EndDate = item.StatusDate;
						}
					}
				}
			}
			// Tracked changes are fetched only when the view tracks fields. The #Items table is
			// built from the same ID string for the SQL that GetTrackedFieldsSQL appends.
			if (view.TrackedFieldIDs != null && view.TrackedFieldIDs.Count > 0)
			{
				
				sql = @"SELECT Item AS DocID
                        INTO #Items
                        FROM dbo.GetNewLongArrayEx(@idsToFetch,',')
";
				sql += GetTrackedFieldsSQL(view.TrackedFieldIDs);
				List<ABTrackChange> trackedFIelds = db.Fetch<ABTrackChange>(sql, new object[]
				{
					param
				});
				// Rows are grouped per DocID in the order the query returned them.
				Dictionary<long, List<ABTrackChange>> trackedFieldsDic = new Dictionary<long, List<ABTrackChange>>();

				if (trackedFIelds != null)
				{
					foreach (ABTrackChange tf in trackedFIelds)
					{
						if (!trackedFieldsDic.ContainsKey(tf.DocID.Value))
						{
							trackedFieldsDic[tf.DocID.Value] = new List<ABTrackChange>();
						}
						trackedFieldsDic[tf.DocID.Value].Add(tf);
					}
					// Items with no tracked rows keep their previous TrackedFieldsData.
					res.ForEach(delegate (Item i)
					{
						if (trackedFieldsDic.ContainsKey(i.DocID))
						{
							i.TrackedFieldsData = trackedFieldsDic[i.DocID];
						}
					});
				}
			}
		}

		/// <summary>
		/// Looks up a parent folder for each distinct folder referenced by the items and stores it
		/// on each item as the ParentFolderID property.
		/// </summary>
		public void AddParentFolderID<T>(long principalID, ref List<T> items, string archiveDB = "") where T : Item
		{
			HashSet<long> folderIDsSet = new HashSet<long>();
			items.ForEach(delegate (T i)
			{
				// Null folders, IDs of zero or below, and folders 100 and 101 are not looked up,
				// and duplicates are collected only once.
				if (i.Folder != null && i.Folder.ID > 0L && i.Folder.ID != 100L && i.Folder.ID != 101L && !folderIDsSet.Contains(i.Folder.ID))
				{
					folderIDsSet.Add(i.Folder.ID);
				}
			});
			string folderIDsString = string.Join(",", folderIDsSet);
			// "-1" replaces an empty list so the SQL builder never receives an empty ID string.
			if (string.IsNullOrEmpty(folderIDsString))
			{
				folderIDsString = "-1";
			}
			string sql = GetParentFolderIDSql(principalID, folderIDsString, archiveDB);
			NPoco.Database db = base.GetDB(false);
			List<IDLong> parentFolderIDs = db.Fetch<IDLong>(sql, new object[0]);
			// If the query returns a folder ID twice, the first row's parent is kept.
			Dictionary<long, long> parentFolderIDsDic = new Dictionary<long, long>();
			if (parentFolderIDs != null)
			{
				lock (parentFolderIDsDic)
				{
					parentFolderIDs.ForEach(delegate (IDLong pf)
					{
						if (!parentFolderIDsDic.ContainsKey(pf.ID))
						{
							parentFolderIDsDic.Add(pf.ID, pf.Value);
						}
					});
				}
				items.ForEach(delegate (T i)
				{
					if (i.Folder != null && parentFolderIDsDic.ContainsKey(i.Folder.ID))
					{
						// The parent ID is stored as a string through SetProperty, not as a typed
						// field; items whose folder got no row keep their current value.
						i.SetProperty(ItemPropertiesEnum.ParentFolderID,parentFolderIDsDic[i.Folder.ID].ToString());
					}
				});
			}
		}

		/// <summary>
		/// Sets ScheduledTo on each item from rows keyed by DocID; string.Join on an empty array
		/// yields "", which the next check turns into "-1".
		/// </summary>
		public void AddScheduledTo<T>(long principalID, ref List<T> items, long[] entityIDs, string archiveDB = "") where T : Item
		{
			string entityIDsStr = string.Join(",", entityIDs);
			if (string.IsNullOrWhiteSpace(entityIDsStr))
			{
				entityIDsStr = "-1";
			}
			string sql = GetScheduledToSql(principalID, entityIDsStr, archiveDB);
			NPoco.Database db = base.GetDB(false);
			List<ViewScheduledToData> attachments = db.Fetch<ViewScheduledToData>(sql, new object[0]);
			Dictionary<long, DateTime?> scheduledToDataDic = new Dictionary<long, DateTime?>();
			if (attachments != null)
			{
				lock (scheduledToDataDic)
				{
					attachments.ForEach(delegate (ViewScheduledToData s)
					{
						// Unlike AddParentFolderID, a repeated DocID overwrites, so the last row
						// returned wins and may set null.
						if (!scheduledToDataDic.ContainsKey(s.DocID))
						{
							scheduledToDataDic.Add(s.DocID, s.ScheduledTo);
						}
						else
						{
							scheduledToDataDic[s.DocID] = s.ScheduledTo;
						}
					});
				}
			}
			items.ForEach(delegate (T i)
			{
				if (scheduledToDataDic.ContainsKey(i.DocID))
				{
					i.ScheduledTo = scheduledToDataDic[i.DocID];
				}
			});
		}



		/// <summary>
		/// Runs three queries for the same document IDs (attachments, their permissions, their
		/// locks), joins them in memory by AttachID, then groups the attachments per DocID onto the
		/// items.
		/// </summary>
		public void AddAttachments<T>(ref List<T> items, long[] entityIDs, long principalID, long delegateID, string archiveDB = "") where T : Item
		{
			string entityIDsStr = string.Join(",", entityIDs);
			if (string.IsNullOrWhiteSpace(entityIDsStr))
			{
				entityIDsStr = "-1";
			}
			string sql = GetAttachmentsSql(entityIDsStr, archiveDB);
			NPoco.Database db = base.GetDB(false);
			List<Attachment> attachments = db.Fetch<Attachment>(sql, new object[0]);
			sql = GetAttachmentsPermissionsSql(entityIDsStr, archiveDB);
			// Permission rows are grouped per AttachID so each attachment can take its whole list
			// at once.
			Dictionary<long, List<ABAttachentPermission>> attachmentsPermissions = (from p in db.Fetch<ABAttachentPermission>(sql, new object[0]) group p by p.AttachID into g select g).ToDictionary((IGrouping<long, ABAttachentPermission> g) => g.Key, (IGrouping<long, ABAttachentPermission> k) => k.ToList<ABAttachentPermission>());
			sql = GetAttachmentsLocksSql(entityIDsStr, principalID, delegateID, archiveDB);
			// ToDictionary throws ArgumentException if the lock query returns two rows for one
			// AttachID, so that query must return at most one lock per attachment.
			Dictionary<long, ABAttachmentLock> attachmentsLocks = db.Fetch<ABAttachmentLock>(sql, new object[0]).ToDictionary((ABAttachmentLock l) => l.AttachID);
			Dictionary<long, List<Attachment>> attachmentsDic = new Dictionary<long, List<Attachment>>();
			if (attachments != null)
			{
				lock (attachmentsDic)
				{
					attachments.ForEach(delegate (Attachment a)
					{
						// Each attachment gets a fresh ViewAttachment list, empty when it has no
						// permission rows.
						a.ViewAttachment = new List<ABAttachentPermission>();
						if (attachmentsPermissions.ContainsKey(a.AttachID))
						{
							a.ViewAttachment.AddRange(attachmentsPermissions[a.AttachID]);
						}
						if (attachmentsLocks.ContainsKey(a.AttachID))
						{
							// The ABAttachmentLock row is copied field by field into the
							// AttachmentLock type kept on the attachment.
							a.Lock = new AttachmentLock
							{
								AttachID = attachmentsLocks[a.AttachID].AttachID,
								LockID = attachmentsLocks[a.AttachID].LockID,
								LockedOn = attachmentsLocks[a.AttachID].LockedOn,
								PrincipalID = attachmentsLocks[a.AttachID].PrincipalID,
								DelegateID = attachmentsLocks[a.AttachID].DelegateID
							};
						}
						if (!attachmentsDic.ContainsKey(a.DocID))
						{
							attachmentsDic.Add(a.DocID, new List<Attachment>());
						}
						attachmentsDic[a.DocID].Add(a);
					});
				}
			}
			items.ForEach(delegate (T i)
			{
				if (attachmentsDic.ContainsKey(i.DocID))
				{
					// Each item gets its own list, and GetUserAttachments runs only after
					// Attachments is set. Items without attachments skip that call and keep their
					// old Attachments.
					i.Attachments = new List<Attachment>(attachmentsDic[i.DocID]);

					WebModal.Modal.GetUserAttachments(i, delegateID);
				}
			});
		}

		/// <summary>
		/// Groups document principal rows by DocID and assigns each group to the matching item.
		/// </summary>
		public void AddDocPrincipalsData<T>(ref List<T> items, long[] entityIDs, string archiveDB = "") where T : Item
		{
			string entityIDsStr = string.Join(",", entityIDs);
			if (string.IsNullOrWhiteSpace(entityIDsStr))
			{
				entityIDsStr = "-1";
			}
			// The UseDateTime server setting, false when absent, is passed to the SQL builder and
			// may change the query it produces.
			bool useDateTime = SettingsModal.Modal.GetServerSettings("UseDateTime", false);
			string sql = GetDocPrincipalsDataSql(entityIDsStr, useDateTime, archiveDB);
			NPoco.Database db = base.GetDB(false);
			List<DocPrincipalsViewData> docPrincipalsDataList = db.Fetch<DocPrincipalsViewData>(sql, new object[0]);
			Dictionary<long, List<DocPrincipalsViewData>> docPrincipalsDic = new Dictionary<long, List<DocPrincipalsViewData>>();
			if (docPrincipalsDataList != null)
			{
				lock (docPrincipalsDic)
				{
					docPrincipalsDataList.ForEach(delegate (DocPrincipalsViewData dp)
					{
						if (!docPrincipalsDic.ContainsKey(dp.DocID))
						{
							docPrincipalsDic.Add(dp.DocID, new List<DocPrincipalsViewData>());
						}
						docPrincipalsDic[dp.DocID].Add(dp);
					});
				}
			}
			items.ForEach(delegate (T i)
			{
				if (docPrincipalsDic.ContainsKey(i.DocID))
				{
					i.DocPrincipalsData = docPrincipalsDic[i.DocID];
				}
			});
		}
	}
}
