/*
 * These methods add data to a list of grid items in place, looked up by document ID: sub-item
 * lists, per-user statuses, activity histories, and the same data for each item's first parent.
 * Each method joins the IDs into a comma list, runs one SQL batch, and groups the rows into a
 * dictionary keyed by document ID. It then walks the items and attaches the matching entries. The
 * activity methods also load process managers per document and the names of principals and
 * documents that activities refer to, because rendering needs them. AddSubItemsAndActivities reads
 * the grid columns to choose what to fetch and hands activities to AddItemActivities.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NPoco;

using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;



using Config = SelraNia.Shared.Web.Common.Config;
using UserStatus = SelraNia.Shared.Web.Common.Entities.UserStatus;
using Activity = SelraNia.Common.Entities.Activity;

namespace SelraNia.Server.Logic
{
	public partial class GridLogic : BaseModal
	{
		//Add Subitems to existing list of items
		//Items tat are cloned from archive do not have subitems. We need to add the value.
		public void AddSubItemsList<T>(ref List<T> items, long[] entityIDs, string archiveDB = "") where T: Item
		{
			// Joining an empty array gives an empty string, so "-1" is used instead and the SQL
			// still gets a non-empty list; for example, {5, 9} gives "5,9" and {} gives "-1".
			string ids = String.Join(",", entityIDs);
			if (string.IsNullOrWhiteSpace(ids))
			{
				ids = "-1";
			}

			string sql = GetSubItemsListSql(ids, archiveDB);
			Database DB = GetDB();
			List<ViewSubItems> subItems = DB.Fetch<ViewSubItems>(sql);
			Dictionary<long, List<ViewSubItems>> subItemsDic = new Dictionary<long, List<ViewSubItems>>();
			if (subItems != null)
			{
				lock (subItemsDic)
				{
					// Rows are grouped by ParentID so that each item needs one dictionary lookup
					// instead of a scan over every row.
					subItems.ForEach(s =>
					{
						if (!subItemsDic.ContainsKey(s.ParentID))
						{
							subItemsDic.Add(s.ParentID, new List<ViewSubItems>());
						}
						subItemsDic[s.ParentID].Add(s);
					});
				}
			}
			
			items.ForEach(i =>
			{
				if (subItemsDic.ContainsKey(i.DocID))
				{
					// Children are packed as "ChildID|Subject" pairs joined by "||"; children 11
					// "A" and 12 "B" give "11|A||12|B". Items with no rows keep their current
					// SubItems property.
					string strVal = String.Join("||", subItemsDic[i.DocID].Select(x => x.ChildID + "|" + x.Subject));
					i.SetProperty(ItemPropertiesEnum.SubItems, strVal);
				}
			});
		}


		//Get user status for items in loadbyid
		//For the items given in entity IDs. 
		public void AddUserStatus<T>(PrincipalItem principalItem, long delegateID, List<T> items, long[] entityIDs, string archiveDB = "") where T : Item
		{
			string ids = String.Join(",", entityIDs);
			if (string.IsNullOrWhiteSpace(ids))
			{
				ids = "-1";
			}

			
			string sql = GetUserStatusSql(ids, archiveDB);
			Database DB = GetDB();
			List<UserStatus> dbItems = DB.Fetch<UserStatus>(sql);
			Dictionary<long, List<UserStatus>> userStatusDic = new Dictionary<long, List<UserStatus>>();
			if (dbItems != null)
			{
				lock (userStatusDic)
				{
					// Status rows are grouped by DocID; a document with several assigned
					// principals gets one list entry per row.
					dbItems.ForEach(i =>
					{
						if (!userStatusDic.ContainsKey(i.DocID))
						{
							userStatusDic.Add(i.DocID, new List<UserStatus>());
						}
						userStatusDic[i.DocID].Add(i);
					});
				}
			}


			items.ForEach(i =>
				{
					if (userStatusDic.ContainsKey(i.DocID))
					{
						// For matched items the list is replaced, not appended to, with new
						// UserStatus objects carrying only DocID, Name and Status. Unmatched items
						// keep their existing UsersStatus.
						i.UsersStatus = new List<UserStatus>();
						foreach (UserStatus ustatus in userStatusDic[i.DocID])
						{
							i.UsersStatus.Add(new UserStatus { DocID = ustatus.DocID, Name = ustatus.Name, Status = ustatus.Status });
						}
					}

				});
		}

		public void AddItemActivities<T>(PrincipalItem principalItem, long delegateID, List<T> items, long[] entityIDs, string activityType = "ActivitiesAndComments", int numberOfActivities = 0, string archiveDatabaseName = "") where T : Item
		{
			string ids = String.Join(",", entityIDs);
			if (string.IsNullOrWhiteSpace(ids))
			{
				ids = "-1";
			}

			string sql = "; " + GetItemActivitiesSql(ids, archiveDatabaseName, activityType);
			Database DB = GetDB();
			List<Activity> activities = DB.Fetch<Activity>(sql);

			// The result maps each DocID to principal IDs and is passed to every Render call
			// below.
			var processManagers = GetProcessManagersByDocIDs(ids);


			Dictionary<long, List<Activity>> activitiesDic = new Dictionary<long, List<Activity>>();


			HashSet<long> principalIDs, docIDs;
			// This collects the principal and document IDs named in the activity parameters, so
			// their names come from two batch lookups instead of one per activity.
			ActivityHelper.GetAdditionalDataIDsForRenderingActivitiesParams(activities, out principalIDs, out docIDs);
			Dictionary<long,string> principals = UserModal.Modal.GetPrincipalIDNamesDic(principalIDs.ToList());
			Dictionary<long, string> docs = DashboardModal.Modal.GetDocIDNames(docIDs.ToList());

			if (activities != null)
			{ 
				lock (activitiesDic)
				{ 
					activities.ForEach(a =>
					{
						if (!activitiesDic.ContainsKey(a.DocID))
						{
							activitiesDic.Add(a.DocID, new List<Activity>());
						}
						// A numberOfActivities of 0 means no cap. With 3, only the first three
						// rows per DocID are kept, in query order, so five rows for one document
						// keep the first three.
						if (numberOfActivities == 0 || activitiesDic[a.DocID].Count < numberOfActivities)
						{
							activitiesDic[a.DocID].Add(a);
						}
					});
				}
			}

			TemplatesFields templatesFields = TemplateModal.Modal.GetTemplates(delegateID, false, false);
			// These are the IDs, as strings, of fields whose KeepHistory property is false. A
			// field that does not set the property counts as true and is kept.
			HashSet<string> ignoreHistoryFields = templatesFields.Fields.Where(f => !f.GetProperty(FieldPropertiesEnum.KeepHistory, true)).Select(f => f.FieldID.ToString()).ToHashSet();

			items.ForEach(i =>
				{
					if (activitiesDic.ContainsKey(i.DocID))
					{
						// Activities are appended to whatever the item already holds.
						i.Activities.AddRange(activitiesDic[i.DocID]);

						List<Activity> removeActivities = new List<Activity>();
						i.Activities.ForEach(a =>
							{
							a.FillParams(principals, docs);

							// Filtering applies only to field-update activities on items that have
							// a template, and only when at least one field opts out of history.
							if (a.ActivityType == ActivityTypeEnum.FieldValueUpdated && i.Template.ID > 0 && ignoreHistoryFields.Count > 0)
							{
								Dictionary<string, string> paramsDic = ActivityHelper.RenderSystemValuesChangedGetDic(a, templatesFields, i, principalItem);
								HashSet<string> remInHis = new HashSet<string>();
								foreach (var kv in paramsDic)
								{
									string fldId = kv.Key;
									string fldKeyToCheck = "";
									// A fixed-length prefix is cut to get the field ID, so
									// "from_fld_42" becomes "42". A key with none of the three
									// markers leaves an empty string to check.
									if (fldId.IndexOf("from_fld") > -1)
										fldKeyToCheck = fldId.Substring("from_fld_".Length);
									else if (fldId.IndexOf("fld_fld") > -1)
										fldKeyToCheck = fldId.Substring("fld_fld_".Length);
									else if (fldId.IndexOf("to_fld") > -1)
										fldKeyToCheck = fldId.Substring("to_fld_".Length);

									if (ignoreHistoryFields.Contains(fldKeyToCheck))
									{
										remInHis.Add(fldId);
									}
								}

								// Keys are collected first and removed afterwards because a
								// Dictionary cannot be changed while it is being enumerated.
								foreach (var rem in remInHis)
								{
									paramsDic.Remove(rem);
								}

								// Returning here skips Render for this activity. Removal waits
								// until after the loop because i.Activities is being enumerated by
								// ForEach.
								if (paramsDic.Keys.Count == 0) // the activity is for field we dont consider for history, so we have to remove the whole activity
								{
									removeActivities.Add(a);
									return;
								}else if (remInHis.Count > 0)
								{
									// Params is rebuilt as "key=value|key=value" only when some
									// entries were dropped, so untouched activities keep their
									// original string.
									a.Params = String.Join("|", paramsDic.Select(kv => kv.Key + "=" + kv.Value).ToArray());
								}
							}

							a.Render(templatesFields, i, principalItem, false, processManagers);
						});

						removeActivities.ForEach(a => { i.Activities.Remove(a); });
					}
				});

		}

		/// <summary>
		/// Maps each requested DocID to the principals listed as ProcessManagers on its custom
		/// template. A principal is kept only if it holds an authorization on an item named
		/// Administrator, Power, Pro or LocalAdministrator.
		/// </summary>
		private Dictionary<long, HashSet<long>> GetProcessManagersByDocIDs(string ids)
		{
			Dictionary<long, HashSet<long>> res = new Dictionary<long, HashSet<long>>();

			try 
			{ 
				// The batch splits the ID list into an indexed temp table, splits each template's
				// comma-separated ProcessManagers, filters them by role, joins them to documents,
				// and returns only the requested documents as ID/Value pairs.
				string sql = @";SELECT Value AS DocID
INTO #Temp
FROM dbo.GetLongArrayEx('" + ids + @"', ',')
CREATE INDEX __IX__T ON #Temp (DocID)

SELECT TemplateID, value AS PrincipalID
INTO #ProcessManagers
FROM [dbo].[ABTemplates] IT 
CROSS APPLY dbo.GetLongArrayEx(ProcessManagers, ',')
WHERE ProcessManagers IS NOT NULL AND ProcessManagers != ''

SELECT TemplateID, PrincipalID
INTO #FilteredProcessManagers
FROM #ProcessManagers PM
INNER JOIN [dbo].[netsqlazman_AuthorizationsTable] (NOLOCK) AT ON CAST(AT.objectSid AS BIGINT) = PM.PrincipalID
INNER JOIN [dbo].[netsqlazman_ItemsTable] (NOLOCK) IT ON IT.ItemId = AT.ItemId
WHERE PM.PrincipalID IS NOT NULL AND IT.Name in('Administrator' , 'Power' , 'Pro' , 'LocalAdministrator')

SELECT D.DocID, PM.PrincipalID
INTO #RES
FROM [dbo].[ABDocs] D (NOLOCK)
INNER JOIN #FilteredProcessManagers PM ON PM.TemplateID = D.CustomTemplateID

SELECT DocID AS ID, PrincipalID AS Value 
FROM #RES DR 
WHERE EXISTS
(
    SELECT TOP 1 1 FROM #Temp T WHERE T.DocID = DR.DocID
)

DROP TABLE #Temp

DROP TABLE #FilteredProcessManagers
DROP TABLE #ProcessManagers
DROP TABLE #RES";

				Database DB = GetDB();
				List<IDLong> docAuth = DB.Fetch<IDLong>(sql);
				docAuth.ForEach(pm =>
				{
					if (!res.ContainsKey(pm.ID))
					{
						res.Add(pm.ID, new HashSet<long>());
					}

					// A principal with several qualifying roles gives duplicate rows, which
					// collapse to one set entry.
					if (!res[pm.ID].Contains(pm.Value))
					{
						res[pm.ID].Add(pm.Value);
					}
				});
			}
			catch(Exception ex)
			{
				// The error is logged and not rethrown. Callers get whatever was collected,
				// possibly nothing, and activities are then rendered without process managers.
				Log.Error("Error in GetProcessManagersByDocIDs", ex);
			}

			return res;
		}

		//Get user status for parent items.
		//We need this in the child items grid because currently parent items do not come with user status data from the GetGridData
		public void AddParentUserStatus<T>(PrincipalItem principalItem, long delegateID, List<T> items, long[] entityIDs, TemplatesFields templatesFields, string archiveDB = "") where T : Item
		{
			string ids = String.Join(",", entityIDs);
			if (string.IsNullOrWhiteSpace(ids))
			{
				ids = "-1";
			}


			string sql = GetUserStatusSql(ids, archiveDB);
			Database DB = GetDB();
			List<UserStatus> dbItems = DB.Fetch<UserStatus>(sql);
			Dictionary<long, List<UserStatus>> userStatusDic = new Dictionary<long, List<UserStatus>>();
			if (dbItems != null)
			{
				lock (userStatusDic)
				{
					dbItems.ForEach(i =>
					{
						if (!userStatusDic.ContainsKey(i.DocID))
						{
							userStatusDic.Add(i.DocID, new List<UserStatus>());
						}
						userStatusDic[i.DocID].Add(i);
					});
				}
			}


			items.ForEach(i =>
			{
				// Only the first parent of each item is considered.
				if (i.ParentItems != null && i.ParentItems.Count > 0)
				{
					ParentItem p = i.ParentItems[0];
					if (userStatusDic.ContainsKey(p.DocID))
					{
						List<UserStatus> union = new List<UserStatus>(userStatusDic[p.DocID]);
						// An existing "UsersStatus" field on the parent is left unchanged.
						if (!p.Fields.ContainsKey("UsersStatus"))
						{
							string user = "";
							string delim = "";
							foreach (var u in union)
							{
								// Each entry is "<name>: <status text>", joined by ", ". The
								// status text comes from the Strings resource named after the
								// StatusEnum value.
								user += delim + (u.Name + ": " + Strings.ResourceManager.GetString(((StatusEnum)u.Status).ToString()));
								delim = ", ";
							}

							ParentFieldValue p2 = new ParentFieldValue();
							// The text is stored as read-only JSON, tagged with the child item's
							// DocID rather than the parent's.
							p2.Value = JSONHelper.ToJSONReadOnly(user, true);
							p2.DocID = i.DocID;
							p.Fields.Add("UsersStatus", p2);
						}
					}
				}
			});
		}

		public void AddParentItemActivities<T>(PrincipalItem principalItem, long delegateID, List<T> items, long[] entityIDs, TemplatesFields templatesFields, string archiveDB = "", string activityType = "ActivitiesAndComments", int numberOfActivities = 0) where T : Item
		{
			string ids = String.Join(",", entityIDs);
			if (string.IsNullOrWhiteSpace(ids))
			{
				ids = "-1";
			}

			string sql = "; "+GetItemActivitiesSql(ids, archiveDB, activityType);
			Database DB = GetDB();
			List<Activity> activities = DB.Fetch<Activity>(sql);
			Dictionary<long, List<Activity>> activitiesDic = new Dictionary<long, List<Activity>>();


			// Process managers are looked up for entityIDs, which here are the parent document
			// IDs.
			var processManagers = GetProcessManagersByDocIDs(ids);

			HashSet<long> principalIDs, docIDs;
			ActivityHelper.GetAdditionalDataIDsForRenderingActivitiesParams(activities, out principalIDs, out docIDs);
			Dictionary<long, string> principals = UserModal.Modal.GetPrincipalIDNamesDic(principalIDs.ToList());
			Dictionary<long, string> docs = DashboardModal.Modal.GetDocIDNames(docIDs.ToList());

			if (activities != null)
			{
				lock (activitiesDic)
				{
					activities.ForEach(a =>
					{
						if (!activitiesDic.ContainsKey(a.DocID))
						{
							activitiesDic.Add(a.DocID, new List<Activity>());
						}
						if (numberOfActivities == 0 || activitiesDic[a.DocID].Count < numberOfActivities)
						{
							activitiesDic[a.DocID].Add(a);
						}
					});
				}
			}

			items.ForEach(i =>
				{
					if (i.ParentItems != null && i.ParentItems.Count > 0)
					{
						ParentItem p = i.ParentItems[0];
						if (activitiesDic.ContainsKey(p.DocID))
						{
							//Without copy we would also affect the actual item..
							List<Activity> copies = new List<Activity>();
							copies.AddRange(activitiesDic[p.DocID]);
							// Each activity gets its parameters filled, then is rendered against
							// the parent item, not the child.
							copies.ForEach(a => { a.FillParams(principals, docs); a.Render(templatesFields, p, principalItem, false, processManagers); });

							// The first stored "Activities" value for a parent is kept; later
							// matches do not overwrite it.
							if (!p.Fields.ContainsKey("Activities"))
							{
								ParentFieldValue p2 = new ParentFieldValue();
								p2.Value = JSONHelper.ToJSONReadOnly(copies, true);
								p2.DocID = i.DocID;
								p.Fields.Add("Activities", p2);
							}
						}
					}
				});

		}

		public void AddSubItemsAndActivities<T>(PrincipalItem principalItem, long delegateID, List<T> items, long[] entityIDs, TemplatesFields templatesFields, List<ColumnItem> columns, string archiveDB = "",int limitComments=0, int limitActivities=0) where T : Item
		{
			bool isSubItems = false;
			bool isActivities = false;
			bool isUserStatus = false;
			bool activitiesInColumns =false, commentsInColumns= false;
			int activitiesLimit = 0;


			// One pass over the columns sets the flags. Comments and UserActivities count as
			// comments, and Activities counts as activities.
			columns.ForEach(i =>
				{
					if (i.Name == Config.Enums.CaptionEnum.SubItems.ToString())
					{
						isSubItems = true;
					}
					else if (i.Name == Config.Enums.CaptionEnum.Activities.ToString() || 
							i.Name == Config.Enums.CaptionEnum.UserActivities.ToString() || 
							i.Name == Config.Enums.CaptionEnum.Comments.ToString())
					{
						isActivities = true;
						if (i.Name == Config.Enums.CaptionEnum.Comments.ToString() || i.Name == Config.Enums.CaptionEnum.UserActivities.ToString())
						{
							commentsInColumns = true;
						}
						else
						{
							activitiesInColumns=true;
						}
					}
					else if (i.Name == Config.Enums.CaptionEnum.UserStatus.ToString())
					{
						isUserStatus = true;
					}
				});


			string ids = String.Join(",", entityIDs);
			if (string.IsNullOrWhiteSpace(ids))
			{
				ids = "-1";
			}


			// Each disabled part is replaced by this placeholder select, so the result sets keep
			// fixed positions. FetchMultiple then always maps the first set to ParentItem and the
			// second to UserStatus.
			string emptySelect = @"
			SELECT 1
			";

			// The whole batch reads uncommitted data.
			string sql = @"
			SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
";

			if (isSubItems)
			{
				// ParentID is aliased as DocID so it lands in ParentItem.DocID, which is used
				// below as the grouping key.
				sql += @"
			SELECT
				DC.ParentID AS DocID
				,DC.ChildID
				,D.Subject
			FROM ABDocChildren DC
			INNER JOIN ABDocs D ON D.DocID = DC.ChildID
			WHERE DC.ParentID IN(" + ids + @")
			";
			}
			else
			{
				sql += emptySelect;
			}

			if (isUserStatus)
			{
				// Only principals with the ConfirmExecution right are returned. archiveDB prefixes
				// the document tables, but ABPrincipals is always read from the current database.
				sql += @"
            SELECT Value AS DocID
            INTO #Temp
            FROM dbo.GetLongArrayEx('"+ids+ @"', ',')

			SELECT
				DP.DocID
				,P.PrincipalName AS Name
				,DP.UserStatus AS Status
			FROM " + archiveDB + @"dbo.ABDocPrincipals DP
			INNER JOIN " + archiveDB + @"dbo.V_ABDocRights DR ON DR.DocID = DP.DocID AND DR.PrincipalID = DP.PrincipalID
			INNER JOIN dbo.ABPrincipals P ON P.PrincipalID = DP.PrincipalID
			WHERE DR.AccessRight = " + (int)AccessRightEnum.ConfirmExecution + @" AND EXISTS
            (
                SELECT TOP 1 1 FROM #Temp T WHERE T.DocID = DP.DocID
            )

            DROP TABLE #Temp
			";
			}
			else
			{
				sql += emptySelect;
			}

			Database DB = GetDB();
			Tuple<List<ParentItem>, List<UserStatus>> t = DB.FetchMultiple<ParentItem, UserStatus>(sql).ToTuple();
			List<ParentItem> subItems = t.Item1;
			List<UserStatus> userStatus = t.Item2;

			Dictionary<long, List<Item>> subItemsDic = new Dictionary<long, List<Item>>();
			if (isSubItems && subItems != null)
			{
				lock (subItemsDic)
				{
					subItems.ForEach(f =>
					{
						if (!subItemsDic.ContainsKey(f.DocID))
						{
							subItemsDic.Add(f.DocID, new List<Item>());
						}
						// Each child becomes a light Item holding only its ID and subject.
						subItemsDic[f.DocID].Add(new Item { DocID = f.ChildID, Subject = f.Subject });
					});
				}
			}

			Dictionary<long, List<UserStatus>> userStatusDic = new Dictionary<long, List<UserStatus>>();
			if (isUserStatus && userStatus != null)
			{
				lock (userStatusDic)
				{
					userStatus.ForEach(i =>
					{
						if (!userStatusDic.ContainsKey(i.DocID))
						{
							userStatusDic.Add(i.DocID, new List<UserStatus>());
						}
						userStatusDic[i.DocID].Add(i);
					});
				}
			}

			if (isActivities)
			{
				string activityType= "ActivitiesAndComments";

				// Only comments gives "Comments" with limitComments, and only activities gives
				// "Activities" with limitActivities. When both are present, the larger limit is
				// used only if both are positive, so limits 5 and 10 give 10, while 5 and 0 give
				// 0, meaning no cap.
				if (commentsInColumns && !activitiesInColumns)
				{
					activityType = "Comments";
					activitiesLimit = limitComments;
				}
				else if (!commentsInColumns & activitiesInColumns)
				{
					activityType = "Activities";
					activitiesLimit = limitActivities;
				}
				
				else if(commentsInColumns & activitiesInColumns) // if both commments and all activities in the columns then we should have to take bigger number become the query build both inside.
				{
					if (limitActivities > 0 && limitComments > 0)
					{
						activitiesLimit = Math.Max(limitComments, limitActivities);
					}
				}
				// The items' own DocIDs are used here, not entityIDs.
				AddItemActivities(principalItem, delegateID, items, items.Select(x => x.DocID).ToArray(), activityType, activitiesLimit, archiveDB);
			}

			items.ForEach(i =>
				{ 
					if (isSubItems && subItemsDic.ContainsKey(i.DocID))
					{
						// Sub-items are appended to the item's existing list.
						i.SubItems.AddRange(subItemsDic[i.DocID]);
					}
					if (isUserStatus && userStatusDic.ContainsKey(i.DocID))
					{
						// User status is replaced with a new list that holds the fetched objects
						// themselves.
						i.UsersStatus = new List<UserStatus>(userStatusDic[i.DocID]);
					}
				});
		}
	}
}
