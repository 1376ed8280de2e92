/*
 * Enriches already-loaded grid items with related data read from the database: activities, tracked
 * field changes, attachment permissions and locks, per-principal status, folders, parent items,
 * rights, creator and template data, and field values. Most helpers run queries whose WHERE clause
 * appends a caller-built condition straight after "DocID", so that condition must be a complete
 * tail such as "IN (...)" or "= 5". Each query result is grouped into a dictionary keyed by DocID
 * or AttachmentID. The items are then walked once, and matching entries are copied onto them in
 * place. Static tables map role names, extract codes and date field names to the values and SQL
 * expressions used when building queries.
 */
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Common;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Web;

namespace SelraNia.Server.Logic
{
    public partial class GridLogic : BaseModal
    {
        /// <summary>
        /// Fetches activities only when the view's columns need them. It resolves the principal
        /// record from delegateID, reads the table name and per-item limit from the view, and hands
        /// every item's DocID to the modal in a single call.
        /// </summary>
        private void AddItemActivitiesToItems(ViewItem viewItem, long principalID, long delegateID, ref List<Item> items)
        {
            Log.Debug("Entering AddItemActivitiesToItems principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + viewItem.ViewID);
            if (Modal.NeedToGetItemActivitiesForView(viewItem.Columns, ColumnEnum.None))
            {
                Log.Debug("Adding item activities to items");
                PrincipalItem principalItem = DashboardModal.Modal.GetPrincipal(delegateID, false, false);
                int activitiesPerItem = 0;
                string tableName = "ActivitiesAndComments";
                // The out parameters overwrite the defaults set just above, so those defaults
                // never reach AddItemActivities.
                Modal.GetActivitiesParams(viewItem, ColumnEnum.None, out tableName, out activitiesPerItem);
                Modal.AddItemActivities(principalItem, principalID, items,
                    items.Select(item => item.DocID).ToArray(),
                    tableName, activitiesPerItem, "");
            }
            Log.Debug("Exiting AddItemActivitiesToItems");
        }

        #region GetDocs

        /// <summary>
        /// Case-insensitive word table in which each entry maps to itself.
        /// </summary>
        static Dictionary<string, string> SafeSqlWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "true", "true" },
            { "false", "false" },
        };
        /// <summary>
        /// Maps role names, matched case-insensitively, to extract codes. "From" and "Creator"
        /// share ExtractFrom, so either name selects the same role; "EnteredBy" maps to 0.
        /// </summary>
        static Dictionary<string, int> UserRolesDic = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
            { "From", DBCommon.ExtractFrom },
            { "Creator", DBCommon.ExtractFrom },
            { "TO", DBCommon.ExtractTo },
            { "CC", DBCommon.ExtractCc },
            { "EnteredBy", 0 },
        };

        static Dictionary<string, string> DateFieldDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "CreatedOn", "D.CreatedOn" },
            { "PublishedDate", "D.PublishedDate" },
            { "OriginalDueDate", "T.OriginalDueDate" },
            { "DueDate", @"
					CASE
						WHEN D.DocType = 1 THEN T.DueDate
						WHEN D.DocType = 2 THEN M.DueDate
					END" },
            { "DueDateTasks", "T.DueDate" },
            { "DueDateMeetings", "M.DueDate" },
            { "StatusDate", "DP.StatusDate" },
            { "StartDate", "D.StartDate" },
            { "EndDate", @"
                    CASE
                        WHEN DP.UserStatus = @@Close THEN DP.StatusDate
						ELSE NULL
                    END" },
        };
        #endregion

        #region GetItems

        /// <summary>
        /// Reverse of the role mapping: each extract code maps to the name of its role flag.
        /// </summary>
        static Dictionary<int, string> RolesDic = new Dictionary<int, string> {
            { DBCommon.ExtractFrom, "IsAdmin" },
            { DBCommon.ExtractTo, "IsTO" },
            { DBCommon.ExtractCc, "IsCC" },
        };
        /// <summary>
        /// Holds an item comparison for each system field name and starts empty.
        /// </summary>
        static Dictionary<string, Comparison<Item>> SystemFieldsDic = new Dictionary<string, Comparison<Item>>();
        static Dictionary<FieldDataTypeEnum, FieldDataTypeCompare> FieldDataTypeDic = new Dictionary<FieldDataTypeEnum, FieldDataTypeCompare>();

        /// <summary>
        /// Items with no tracked changes are left untouched. A delegate listed in the item's From
        /// gets every change as JSON; anyone else gets only the changes whose DelegateID is their
        /// own, which can serialize to an empty list.
        /// </summary>
        private void AddTrackedFieldsToItems(Dictionary<long, List<ABTrackChange>> trackedFieldsDic, long delegateID, ref List<Item> items)
        {
            items.ForEach(i =>
            {
                if (trackedFieldsDic.ContainsKey(i.DocID))
                {
                    if (i.IsInFrom(delegateID))
                    {
                        i.SetProperty(ItemPropertiesEnum.TrackedFields, JSONHelper.ToJSON(trackedFieldsDic[i.DocID]));
                    }
                    else
                    {
                        List<ABTrackChange> changes = trackedFieldsDic[i.DocID];
                        var filtered = changes.Where(tf => tf.DelegateID == delegateID).ToList();
                        i.SetProperty(ItemPropertiesEnum.TrackedFields, JSONHelper.ToJSON(filtered));
                    }
                }
            });
        }

        /// <summary>
        /// Loads permission rows and lock rows for the attachments of every document matched by
        /// sqlCondition, then sets Permission and AttachmentLock on each attachment of each item.
        /// The same list is returned after being modified in place.
        /// </summary>
        private List<T> AddAttachmentsToItems<T>(Unity unity, string sqlCondition, List<T> items)
			where T : Item
		{
            #region Upload attachment permissions for items
            // Deleted attachments are filtered out only when the condition contains the
            // "[int_items_listids]" marker; any other condition keeps them.
            List<ABAttachentPermission> attachmentPermissions = unity.DB.Fetch<ABAttachentPermission>("SELECT AP.* FROM ABAttachmentPermission AP INNER JOIN ABAttachments A ON AP.AttachmentID=A.ID WHERE A.DocID " + sqlCondition + (sqlCondition.Contains("[int_items_listids]") ? " AND ISNULL(A.Deleted, 0) = 0" : ""));
            // Despite the name, this dictionary is keyed by AttachmentID, which is what each
            // attachment's ID is looked up against below.
            Dictionary<long, List<ABAttachentPermission>> dicapToItem = new Dictionary<long, List<ABAttachentPermission>>(attachmentPermissions.GroupBy(ap => ap.AttachmentID).ToDictionary(g => g.Key, g => g.ToList()));
            #endregion

            // Upload attachment lock data for items
			List<ABAttachmentLock> attachmentLocks = unity.DB.Fetch<ABAttachmentLock>(new Sql("SELECT LM.UserID, LM.AttachmentID, " +
				"u.FirstName + ' ' + u.LastName AS UserName, u.Culture, LM.Locked, LM.LockedDate " +
				"FROM ABAttachmentLocks LM " +
				"LEFT JOIN ABPrincipals u ON LM.UserID=u.ID " +
				"WHERE LM.DocID " + sqlCondition +
				(sqlCondition.Contains("[int_items_listids]") ? " AND ISNULL(LM.Deleted, 0) = 0" : "")));
			// Lock rows grouped per attachment; GroupBy yields each key once, so Add cannot see a
			// duplicate.
			Dictionary<long, List<ABAttachmentLock>> attachDic = new Dictionary<long, List<ABAttachmentLock>>();
			foreach (IGrouping<long, ABAttachmentLock> group in attachmentLocks.GroupBy(al => al.AttachmentID))
			{
				attachDic.Add(group.Key, group.ToList());
			}
			items.ForEach(i =>
			{
                if (i.Attachments != null)
                {
                    // Attachments
                    i.Attachments.ForEach(ia =>
                    {
                        if (dicapToItem.ContainsKey(ia.ID))
                        {
                            dicapToItem[ia.ID].ForEach(ap =>
                            {
                                AttachmentPrincipalActions action = (AttachmentPrincipalActions)ap.Action;
                                // The comparison is exact. Only the full Update|Delete|Readonly
                                // combination gives ReadUpdateDelete, and only Readonly alone
                                // gives ReadOnly. For example, Update|Readonly matches neither and
                                // leaves Permission unchanged. When several rows match, the last
                                // one wins.
                                if (action == (AttachmentPrincipalActions.Update | AttachmentPrincipalActions.Delete | AttachmentPrincipalActions.Readonly))
                                    ia.Permission = AttachmentPermissionType.ReadUpdateDelete;
                                else if (action == (AttachmentPrincipalActions.Readonly))
                                    ia.Permission = AttachmentPermissionType.ReadOnly;
                            });
                        }

                        if (attachDic.ContainsKey(ia.ID))
                        {
                            // One lock object is shared by all rows of this attachment. Unlocked
                            // rows are skipped. With several locked rows, each later row
                            // overwrites the user, name, culture and date, but ByMe is never reset
                            // once set.
                            AttachmentLock attachmentLock = new AttachmentLock();
                            attachDic[ia.ID].ForEach(al =>
                            {
                                if (!al.Locked)
                                {
                                    return;
                                }

                                attachmentLock.Locked = true;
                                attachmentLock.LockID = al.UserID;
                                attachmentLock.UserName = al.UserName;
                                attachmentLock.Culture = al.Culture;

                                // ByMe compares the locking user with the item's performing
                                // delegate, not with the caller.
                                if (al.UserID == i.PerformingDelegateID)
                                {
                                    attachmentLock.ByMe = true;
                                }

                                if (al.LockedDate.HasValue)
                                {
                                    attachmentLock.LockedDate = al.LockedDate.Value;
                                }

                                // Assigned only when at least one locked row exists; otherwise the
                                // attachment's existing AttachmentLock is kept.
                                ia.AttachmentLock = attachmentLock;
                            });
                        }

                        // An attachment with no matching permission row, or whose rows matched
                        // neither combination, ends up with full read, update and delete
                        // permission.
                        if (ia.Permission == AttachmentPermissionType.None)
						{
							ia.Permission = AttachmentPermissionType.ReadUpdateDelete;
						}
					});
                }
			});

			return items;
		}

		/// <summary>
		/// Runs the caller's complete SQL, which must return DocPrincipalsViewData rows, and groups
		/// the rows by DocID. Only items that have rows get their PerformingDelegate list and
		/// UserActualWorkDuration rebuilt; other items keep their previous values.
		/// </summary>
		private void AddDocPrincipalsInfoToItemsUserStatus<T>(Unity unity, string sql, ref List<T> items)
			where T : Item
		{
			// Add information about real doc status
			Log.Debug("Total docIDs to pull DocPrincipals data: " + (sql.Split(new string[] { ", " }, StringSplitOptions.None).Length + 1));
			List<DocPrincipalsViewData> docPrincipals = unity.DB.Fetch<DocPrincipalsViewData>(sql);
			Dictionary<long, List<DocPrincipalsViewData>> docPrincipalsDic = new Dictionary<long, List<DocPrincipalsViewData>>();
			// Rows keep query order within each DocID, and that order drives the duration string
			// and the delegate list below.
			docPrincipals.ForEach(dp =>
			{
				if (!docPrincipalsDic.ContainsKey(dp.DocID))
				{
					docPrincipalsDic.Add(dp.DocID, new List<DocPrincipalsViewData>());
				}
				docPrincipalsDic[dp.DocID].Add(dp);
			});

			items.ForEach(i =>
			{
				if (docPrincipalsDic.ContainsKey(i.DocID))
				{
					i.PerformingDelegate = new List<IDNameItemNested>();
					i.UserActualWorkDuration = "";
					string separator = "";
					docPrincipalsDic[i.DocID].ForEach(dp =>
					{
						// Builds "Name: duration" pairs joined by ", ". For example, rows P1 with
						// 3 and P2 with 0 give "P1: 3, P2: 0". Every row contributes here,
						// whatever its status.
						i.UserActualWorkDuration += separator + dp.PrincipalName + ": " + dp.ActualWorkDuration;
						separator = ", ";
						// Only principals still in process or redirected count as performing
						// delegates.
						if (dp.UserStatus == (int)StatusEnum.InProcess || dp.UserStatus == (int)StatusEnum.Redirected)
						{
							IDNameItemNested performingDelegate = new IDNameItemNested()
							{
								ID = dp.PrincipalID,
								Name = dp.PrincipalName,
								Inner = null
							};
							// The nested delegate is attached only for a positive ID, so an entry
							// without one keeps Inner null.
							if (dp.PerformingDelegateID > 0)
							{
								performingDelegate.Inner = new IDNameItem(dp.PerformingDelegateID, dp.PerformingDelegateName);
							}
							i.PerformingDelegate.Add(performingDelegate);
						}
					});
				}
			});
		}

		/// <summary>
		/// Collects properties, per-principal field responses, document headers, parent items,
		/// rights, quick-doc flags, tracked changes and field values, then merges them onto the
		/// items. sqlCondition filters most queries; sqlCondition2 filters only the header query.
		/// mainDocID is -1 unless this is a tree view and some property row has no GridParentID.
		/// </summary>
		private void AddItemPropertiesToItems<T>(Unity unity, long delegateID, string sqlCondition, string sqlCondition2,
			out long mainDocID, bool isTreeView, ref List<T> items)
			where T : Item
		{
			// This function is adding: Folder, Rights, AppearsIn, CC & TO
			List<ItemProperties> itemProperties = unity.DB.Fetch<ItemProperties>("SELECT * FROM ABItemProperties WHERE DocID IN (SELECT DocID FROM ABDocs WHERE DocID " + sqlCondition + ")");
			Dictionary<long, List<ItemProperties>> itemPropertiesDic = new Dictionary<long, List<ItemProperties>>();
			// In a tree view the main document is the one whose property row has no grid parent.
			// If several rows qualify, the last row fetched wins.
			long treeViewMainDocID = -1;
			itemProperties.ForEach(ip =>
			{
				if (isTreeView)
				{
					if (!ip.GridParentID.HasValue)
					{
						treeViewMainDocID = ip.DocID;
					}
				}
				if (!itemPropertiesDic.ContainsKey(ip.DocID))
				{
					itemPropertiesDic.Add(ip.DocID, new List<ItemProperties>());
				}
				itemPropertiesDic[ip.DocID].Add(ip);
			});
			mainDocID = treeViewMainDocID;

			// Loads only principal-specific responses, rows with FieldType 'J' and PrincipalID
			// above 0, which are merged into parent items below.
			List<ParentFieldValue> parentFields = unity.DB.Fetch<ParentFieldValue>("SELECT DocID, PrincipalID, PrincipalName, FieldID, [Value] FROM ABFieldsValue WHERE DocID " + sqlCondition + " AND FieldType='J' AND PrincipalID>0");
			Dictionary<long, List<ParentFieldValue>> parentFieldsDic = new Dictionary<long, List<ParentFieldValue>>();
			parentFields.ForEach(f =>
			{
				if (!parentFieldsDic.ContainsKey(f.DocID))
				{
					parentFieldsDic.Add(f.DocID, new List<ParentFieldValue>());
				}
				parentFieldsDic[f.DocID].Add(f);
			});

			Dictionary<long, ItemUniqueData> itemUniqueDataDic = new Dictionary<long, ItemUniqueData>();
			// Header data comes only for DocType 1, 2 or 42. Dictionary.Add throws if the query
			// returns the same DocID twice.
			unity.DB.Fetch<ItemUniqueData>("SELECT D.DocID, TemplateID, T.TemplateName, From_PrincipalID " +
				"AS FromPrincipalID, From_PrincipalName AS FromName, CreatedBy_PrincipalID AS CreatedByID, " +
				"CreatedBy_PrincipalName AS CreatedBy, CreatedByDelegate_PrincipalID AS CreatedByDelegateID, " +
				"D.ItemSubTypeOch FROM ABDocs D " +
				"LEFT JOIN ABTemplates T ON D.TemplateID=T.TemplateID " +
				"WHERE DocID IN (SELECT DocID FROM ABDocs WHERE DocID " + sqlCondition2 +
				") AND (DocType=1 OR DocType=2 OR DocType=42)").ForEach(p => itemUniqueDataDic.Add(p.DocID, p));

			// The parent-item query text depends on whether the delegate is an admin, and @UserID
			// is bound to delegateID.
			SqlWhere whereByUserID = new SqlWhere(GetDocParentItemsSql(SelraNia.Shared.Web.Common.Helpers.UserPropertyHelper.IsAdmin(delegateID), ""));
			whereByUserID.AddPara("@UserID", delegateID);

			Log.Debug("Executing GetItemsParentItems");
			Stopwatch sw = Stopwatch.StartNew();
			List<ParentItem> parentItems = unity.DB.Fetch<ParentItem>(whereByUserID.ToString());
			sw.Stop();
			Log.Debug("Finishing executing GetItemsParentItems: " + sw.ElapsedMilliseconds + " Milliseconds");

			Dictionary<long, List<ParentItem>> parentItemDic = new Dictionary<long, List<ParentItem>>();
			parentItems.ForEach(i =>
			{
				// Parent items get creator and template from the header data. A missing or zero
				// TemplateID yields an empty template with ID 0.
				if (itemUniqueDataDic.ContainsKey(i.DocID))
				{
					i.CreatedBy = new IDNameItem(itemUniqueDataDic[i.DocID].CreatedByID, itemUniqueDataDic[i.DocID].CreatedBy);
					i.Template = itemUniqueDataDic[i.DocID].TemplateID > 0 ?
						new IDNameItem(itemUniqueDataDic[i.DocID].TemplateID,
						 itemUniqueDataDic[i.DocID].TemplateName) : new IDNameItem(0, "");
				}
				if (parentFieldsDic.ContainsKey(i.DocID))
				{
					parentFieldsDic[i.DocID].ForEach(f =>
					{
						// The first response for a field is stored with the display value "Name:
						// value", and each later response appends ", Name: value". ResponseFields
						// keeps the raw value per principal name. For example, P1 "yes" then P2
						// "no" give "P1: yes, P2: no" and {P1: yes, P2: no}.
						if (!i.Fields.ContainsKey(f.FieldID.ToString()))
						{
							if (f.PrincipalID > 0)
							{
								string rawValue = f.Value;
								string displayValue = f.PrincipalName + ": " + f.Value;
								f.Value = displayValue;
								// The stored object is the fetched row itself, so the append below
								// mutates that row's Value.
								i.Fields.Add(f.FieldID.ToString(), f);
								if (!i.ResponseFields.ContainsKey(f.FieldID.ToString()))
								{
									i.ResponseFields.Add(f.FieldID.ToString(), new Dictionary<string, string>());
								}
								if (i.ResponseFields[f.FieldID.ToString()].ContainsKey(f.PrincipalName))
								{
									// A repeated principal name overwrites the earlier raw value
									// instead of adding a second entry.
									i.ResponseFields[f.FieldID.ToString()][f.PrincipalName] = rawValue;
								}
								else
								{
									i.ResponseFields[f.FieldID.ToString()].Add(f.PrincipalName, rawValue);
								}
							}
							else
							{
								i.Fields.Add(f.FieldID.ToString(), f);
							}
						}
						else
						{
							if (f.PrincipalID > 0)
							{
								ParentFieldValue pfvTosaveForPrincipal = i.Fields[f.FieldID.ToString()];
								pfvTosaveForPrincipal.Value += ", " + f.PrincipalName + ": " + f.Value;
								if (!i.ResponseFields.ContainsKey(f.FieldID.ToString()))
								{
									i.ResponseFields.Add(f.FieldID.ToString(), new Dictionary<string, string>());
								}
								if (i.ResponseFields[f.FieldID.ToString()].ContainsKey(f.PrincipalName))
								{
									i.ResponseFields[f.FieldID.ToString()][f.PrincipalName] = f.Value;
								}
								else
								{
									i.ResponseFields[f.FieldID.ToString()].Add(f.PrincipalName, f.Value);
								}
							}
						}
					});
				}

				// A parent is kept when it is not Open or when the delegate created it. It is
				// filed under ChildID, so each child document collects the parents it appears in.
				if (i.Status != (int)StatusEnum.Open || i.CreatedBy.ID == delegateID)
				{
					if (!parentItemDic.ContainsKey(i.ChildID))
					{
						parentItemDic.Add(i.ChildID, new List<ParentItem>());
					}
					parentItemDic[i.ChildID].Add(i);
				}
			});

			// Rights rows are split three ways by extract code. The query admits only the From, TO
			// and CC codes, so anything that is neither From nor TO lands in the CC dictionary.
			List<ItemDocRight> docRights = unity.DB.Fetch<ItemDocRight>("SELECT * FROM ABDocRights WHERE DocID " + sqlCondition + " AND Extract IN (" + DBCommon.ExtractFrom + ", " + DBCommon.ExtractTo + ", " + DBCommon.ExtractCc + ")");
			Dictionary<long, List<ItemDocRight>> docRightsFromDic = new Dictionary<long, List<ItemDocRight>>();
			Dictionary<long, List<ItemDocRight>> docRightsTODic = new Dictionary<long, List<ItemDocRight>>();
			Dictionary<long, List<ItemDocRight>> docRightsCCDic = new Dictionary<long, List<ItemDocRight>>();
			docRights.ForEach(r =>
			{
				Dictionary<long, List<ItemDocRight>> docRightsDic;
				if (r.Extract == DBCommon.ExtractFrom)
				{
					docRightsDic = docRightsFromDic;
				}
				else if (r.Extract == DBCommon.ExtractTo)
				{
					docRightsDic = docRightsTODic;
				}
				else
				{
					docRightsDic = docRightsCCDic;
				}

				if (!docRightsDic.ContainsKey(r.DocID))
				{
					docRightsDic.Add(r.DocID, new List<ItemDocRight>());
				}
				docRightsDic[r.DocID].Add(r);
			});

			Dictionary<long, ItemAdditionalData> itemsAdditionalDataDic = new Dictionary<long, ItemAdditionalData>();
			// The quick-doc flag is fetched only for admins, so non-admin items never get the
			// IsQuickDoc property.
			if (SelraNia.Shared.Web.Common.Helpers.UserPropertyHelper.IsAdmin(delegateID))
			{
				unity.DB.Fetch<ItemAdditionalData>("SELECT DocID, I.IsQuickDoc FROM ABDocs D INNER JOIN ABItems I ON D.DocID=I.ItemID WHERE DocID " + sqlCondition + " AND (DocTypeOch=" + (int)DocTypeOchEnum.ItemQuickDoc + ")").ForEach(i => itemsAdditionalDataDic.Add(i.DocID, i));
			}

			Dictionary<long, List<ABTrackChange>> trackedFieldsDic = unity.DB.Fetch<ABTrackChange>("SELECT * FROM ABTrackChange WHERE DocID " + sqlCondition).GroupBy(tf => tf.DocID.Value).ToDictionary(m => m.Key, m => m.ToList());
			// Items sharing a DocID are grouped so that each fetched field row can be applied to
			// all of them.
			Dictionary<long, List<Item>> itemsDic = new Dictionary<long, List<Item>>();

			items.ForEach(i =>
			{
				if (itemPropertiesDic.ContainsKey(i.DocID))
				{
					List<ItemProperties> iptList = itemPropertiesDic[i.DocID];
					foreach (ItemProperties ip in iptList)
					{
						// In a tree view, no folder is set when no main document was found. A row
						// whose grid parent is the main document is skipped when the item has
						// other rows, so another placement supplies the folder. The last row not
						// skipped wins.
						if (isTreeView)
						{
							if (treeViewMainDocID <= 0)
							{
								continue;
							}
							if (ip.GridParentID.HasValue && ip.GridParentID == treeViewMainDocID && iptList.Count > 1)
							{
								continue;
							}
						}
						i.Folder = new IDNameItem(ip.FolderID, ip.FolderName);
						if (isTreeView)
						{
							if (ip.GridParentID.HasValue)
							{
								i.SetProperty(ItemPropertiesEnum.GridParentID, ip.GridParentID.ToString());
							}
						}
					}
				}
				// Reset first so items without parents serialize as an empty string rather than a
				// stale value.
				i.AppearsIn = ""; //Set in case no AppearsIN
				if (parentItemDic.ContainsKey(i.DocID))
				{
					string separator = "";
					parentItemDic[i.DocID].ForEach(j =>
					{
						i.ParentItems.Add(j);
						// Produces "DocID=Subject" pairs joined by "|", with "|" and "=" removed
						// from subjects so the string splits back cleanly. For example, parents 10
						// "A|B" and 11 "x=y" give "10=AB|11=xy".
						i.AppearsIn += separator + j.DocID + "=" + j.Subject.Replace("|", "").Replace("=", ""); // For pipe data dropdown
						separator = "|";
					});
				}
				// Rights and ParentItems are appended to the lists already on the item, while TO
				// and CC are recreated. Rights therefore accumulates From, then TO, then CC
				// entries.
				if (docRightsFromDic.ContainsKey(i.DocID))
				{
					docRightsFromDic[i.DocID].ForEach(r =>
					{
						i.Rights.Add(new IDNameItemWithAccessRight(r.PrincipalID, r.PrincipalName, DBCommon.ExtractFrom));
					});
				}

				i.TO = new List<IDNameItemWithStatus>();
				if (docRightsTODic.ContainsKey(i.DocID))
				{
					docRightsTODic[i.DocID].ForEach(r =>
					{
						i.TO.Add(new IDNameItemWithStatus() { ID = r.PrincipalID, Name = r.PrincipalName, Status = r.Status });
						i.Rights.Add(new IDNameItemWithAccessRight(r.PrincipalID, r.PrincipalName, DBCommon.ExtractTo));
					});
				}

				i.CC = new List<IDNameItem>();
				if (docRightsCCDic.ContainsKey(i.DocID))
				{
					docRightsCCDic[i.DocID].ForEach(r =>
					{
						i.CC.Add(new IDNameItem() { ID = r.PrincipalID, Name = r.PrincipalName });
						i.Rights.Add(new IDNameItemWithAccessRight(r.PrincipalID, r.PrincipalName, DBCommon.ExtractCc));
					});
				}
				// Header data overrides creator, creating delegate, sender and template only for
				// items of the three DocTypes it was fetched for.
				if (itemUniqueDataDic.ContainsKey(i.DocID))
				{
					i.CreatedBy = new IDNameItem(itemUniqueDataDic[i.DocID].CreatedByID, itemUniqueDataDic[i.DocID].CreatedBy);
					i.CreatedByDelegate = new IDNameItem(itemUniqueDataDic[i.DocID].CreatedByDelegateID, itemUniqueDataDic[i.DocID].CreatedByDelegate);
					i.From = new IDNameItem(itemUniqueDataDic[i.DocID].FromID,
						 itemUniqueDataDic[i.DocID].From);
					i.Template = itemUniqueDataDic[i.DocID].TemplateID > 0 ?
						new IDNameItem(itemUniqueDataDic[i.DocID].TemplateID,
						 itemUniqueDataDic[i.DocID].TemplateName) : new IDNameItem(0, "");
				}
				if (itemsAdditionalDataDic.ContainsKey(i.DocID))
				{
					i.SetProperty(ItemPropertiesEnum.IsQuickDoc, itemsAdditionalDataDic[i.DocID].IsQuickDoc.ToString());
				}
				// Same rule as AddTrackedFieldsToItems: senders see every change, other delegates
				// only their own.
				if (trackedFieldsDic.ContainsKey(i.DocID))
				{
					//we suppose that if i don't sent from then i don't have rights for more info
					if (i.IsInFrom(delegateID))
					{
						//full rights
						i.SetProperty(ItemPropertiesEnum.TrackedFields, JSONHelper.ToJSON(trackedFieldsDic[i.DocID]));
					}
					else
					{
						//only me
						List<ABTrackChange> changes = trackedFieldsDic[i.DocID];
						var filtered = changes.Where(tf => tf.DelegateID == delegateID).ToList();
						i.SetProperty(ItemPropertiesEnum.TrackedFields, JSONHelper.ToJSON(filtered));
					}
				}

				if (!itemsDic.ContainsKey(i.DocID))
				{
					itemsDic.Add(i.DocID, new List<Item>());
				}
				itemsDic[i.DocID].Add(i);
			});

			// Event fields are excluded. Ordering by DocID and D_Index makes each item's
			// FieldsValues end up in index order.
			List<RawFieldValue> fieldRows = unity.DB.Fetch<RawFieldValue>("SELECT * FROM ABFieldsValue WHERE DocID " + sqlCondition +
				" AND FieldType<>'" + (char)FieldType.Event + "'" +
				" ORDER BY DocID, D_Index");
			// This dictionary is passed to every GetFieldValue call, so whatever it accumulates is
			// shared across all rows.
			Dictionary<long, Dictionary<long, List<RawFieldKeyValue>>> lookupValuesDic = new Dictionary<long, Dictionary<long, List<RawFieldKeyValue>>>();
			fieldRows.ForEach(f =>
			{
				if (itemsDic.ContainsKey(f.DocID))
				{
					// One FieldValue is built per row and added to every item with that DocID, so
					// those items share the same instance.
					FieldValue value = GetFieldValue(f, lookupValuesDic);

					itemsDic[f.DocID].ForEach(i =>
					{
						string fieldID = f.FieldID.ToString();
						if (i.FieldsValues == null)
						{
							i.FieldsValues = new List<FieldValue>();
						}
						i.FieldsValues.Add(value);
					});
				}
			});
		}

        #endregion
    }
}
