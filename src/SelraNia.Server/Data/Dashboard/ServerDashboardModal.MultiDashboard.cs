/*
 * Builds dashboard tile data and existing-item lookups by resolving a view, querying grid data for
 * it, and reducing the results to lightweight LightItem objects. A screen of Type 2 is a
 * statistic: its view ID comes from GetStatistic. Any other screen ID is used as the view ID
 * directly. GetMultiDashboardData runs the same per-screen pipeline as
 * GetMultiDashboardOneTileData, but as parallel tasks that add into one shared list under a lock.
 * GetExistingItemsData and GetExistingDocIDsData change the passed view's query (Types,
 * Conditions, DocType) before querying, so the caller's view object keeps those changes after the
 * call.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {

        /// <summary>
        /// Resolves one screen into a TileData. If no view is found, the TileData created at the
        /// start is returned unchanged, so it carries no screen ID or items from this call.
        /// </summary>
        public TileData GetMultiDashboardOneTileData(long delegateID, ScreenItem screen, long solutionID = -1, long teamID = -1)
        {
            TileData res = new TileData();

            Log.DebugFormat("Entering GetMultiDashboardOneTileData, delegateID: {0}, solutionID: {1}, teamID: {2}, screen: {3}", delegateID, solutionID, teamID, "{ ID: " + screen.ID + ", Name: " + screen.Name + ", Type: " + screen.Type + " }");

            PrincipalItem principal = PrincipalInfo.GetPrincipal();

            // Example: screen { ID 7, Type 2 } whose statistic has ViewID 12 gives statisticID 7
            // and viewID 12. If GetStatistic returns null, viewID stays 7. For any other Type,
            // statisticID stays -1 and viewID is 7.
            Statistic statistic = new Statistic();
            long statisticID = -1;
            long viewID = screen.ID;
            if (screen.Type == 2)
            {
                statisticID = screen.ID;
                statistic = GetStatistic(delegateID, statisticID);
                if (statistic != null)
                {
                    viewID = statistic.ViewID;
                }
            }
            ViewItem view = GetView(delegateID, viewID);
            if (view != null)
            {
                Selected selected = new Selected()
                {
                    DelegateID = delegateID,
                    ModuleKey = 0,
                    SolutionID = solutionID,
                    StageID = -1,
                    StatisticID = statisticID,
                    TeamID = teamID,
                    ViewID = viewID
                };
                // The view is passed by ref, so GetGridData and ConvertToLightItem below work with
                // whatever view this call leaves in the variable.
                ABTable table = GetStatisticTableOrColumns(principal.PrincipalID, delegateID, selected, ref view);

                List<Item> items = GetGridData(principal.PrincipalID, delegateID, view, solutionID, false, teamID, statisticID, false);
                // The flag is true only for statistic screens; it is what lets ConvertToLightItem
                // keep the track-changes property.
                List<LightItem> lightItems = ConvertToLightItem(items, screen.Type == 2, view);

                res = new TileData()
                {
                    ID = screen.ID,
                    Type = screen.Type,
                    Items = lightItems
                };
            }

            Log.DebugFormat("Exiting GetMultiDashboardOneTileData, data: {0}", "{ ID: " + res.ID + ", Type: " + res.Type + ", Number of items: " + res.Items.Count + " }");

            return res;
        }

        /// <summary>
        /// Copies each Item into a LightItem, one output per input in the same order. Priority,
        /// AppearsIn, the SUBITEMS property and attachments are copied only when the view has a
        /// column with exactly that name. Collections that would be empty are not assigned and stay
        /// at LightItem's default.
        /// </summary>
        public List<LightItem> ConvertToLightItem(List<Item> items, bool IsStatistic, ViewItem view)
        {
            Log.Info("Entering ConvertToLightItem");

            List<LightItem> lightItems = new List<LightItem>();
            foreach (Item item in items)
            {
                LightItem lightItem = new LightItem();
                lightItem.DocID = item.DocID;
                lightItem.Reference = item.Reference;
                lightItem.Subject = item.Subject;
                lightItem.DocType = item.DocType;
                lightItem.TemplateID = item.Template.ID;
                lightItem.Description = item.Description;
                // Column names are compared with ordinary string equality, so the match is
                // case-sensitive and exact.
                if (view.Columns.Find(c => c.Name == "Priority") != null)
                {
                    lightItem.Priority = item.Priority;
                }
                lightItem.FromID = item.From.ID;
                lightItem.CreatedByDelegateID = item.CreatedByDelegate.ID;
                // Recipients are reduced to their IDs only.
                lightItem.TOIDs = item.TO.Select(i => i.ID).ToList();
                lightItem.CCIDs = item.CC.Select(i => i.ID).ToList();

                List<LightFieldValue> fieldValues = item.FieldsValues.Select(i => new LightFieldValue()
                {
                    FieldID = i.FieldID,
                    Key = i.Key,
                    Value = i.Value
                }).ToList();
                // An empty list is never assigned, so consumers see the default value rather than
                // an empty collection.
                if (fieldValues.Count > 0)
                {
                    lightItem.FieldsValues = fieldValues;
                }

                List<LightParentItem> lightParentItems = new List<LightParentItem>();
                foreach (ParentItem parentItem in item.ParentItems)
                {
                    LightParentItem lightParentItem = new LightParentItem()
                    {
                        DocID = parentItem.DocID,
                        DocType = parentItem.DocType,
                        TemplateID = parentItem.Template.ID
                    };
                    // Each parent field is copied under the same key as in parentItem.Fields,
                    // keeping only Key, Value and FieldID.
                    Dictionary<string, LightParentFieldValue> lightParentFields = new Dictionary<string, LightParentFieldValue>();
                    foreach (KeyValuePair<string, Shared.Web.Common.Entities.Templates.ParentFieldValue> kvp in parentItem.Fields)
                    {
                        lightParentFields.Add(kvp.Key, new LightParentFieldValue()
                        {
                            Key = kvp.Value.Key,
                            Value = kvp.Value.Value,
                            FieldID = kvp.Value.FieldID
                        });
                    }
                    if (lightParentFields.Count > 0)
                    {
                        lightParentItem.Fields = lightParentFields;
                    }

                    lightParentItems.Add(lightParentItem);
                }
                if (lightParentItems.Count > 0)
                {
                    lightItem.ParentItems = lightParentItems;
                }

                // AppearsIn needs both a non-empty value and an AppearsIn column in the view.
                if (!string.IsNullOrEmpty(item.AppearsIn))
                {
                    if (view.Columns.Find(c => c.Name == "AppearsIn") != null)
                    {
                        lightItem.AppearsIn = item.AppearsIn;
                    }
                }

                lightItem.Status = item.Status;
                lightItem.ItemStatus = item.ItemStatus;
                lightItem.OnTimeStatus = item.OnTimeStatus;
                lightItem.IsRead = item.IsRead;
                lightItem.CreatedOn = item.CreatedOn;
                lightItem.DueDate = item.DueDate;
                lightItem.EndDate = item.EndDate;
                lightItem.ModifiedOn = item.ModifiedOn;
                lightItem.OriginalDueDate = item.OriginalDueDate;
                lightItem.PublishedDate = item.PublishedDate;
                lightItem.StartDate = item.StartDate;

                // For statistic tiles the track-change JSON is parsed into ABTrackChange objects
                // and serialized again. Only FieldID, Value and Date are kept on each entry. This
                // branch creates Properties, so it must run before the SUBITEMS block, which
                // reuses the dictionary.
                if (IsStatistic && !string.IsNullOrEmpty(item.GetProperty(ItemPropertiesEnum.TRACK_CHANGES)))
                {
                    lightItem.Properties = new Dictionary<string, string>();
                    string trackChange = item.GetProperty(ItemPropertiesEnum.TRACK_CHANGES);
                    List<ABTrackChange> lightTrackChange = JSONHelper.ToObject<List<ABTrackChange>>(trackChange);
                    trackChange = JSONHelper.ToJSONReadOnlyNoNulls(lightTrackChange.Select(tr => new ABTrackChange()
                    {
                        FieldID = tr.FieldID,
                        Value = tr.Value,
                        Date = tr.Date
                    }).ToList());
                    
                    lightItem.Properties.Add(ItemPropertiesEnum.TRACK_CHANGES.ToString(), trackChange);
                }

                lightItem.ChartType = item.ChartType;

                string subItems = item.GetProperty(ItemPropertiesEnum.SUBITEMS);
                if (!string.IsNullOrEmpty(subItems))
                {
                    if (view.Columns.Find(c => c.Name == "SubItems") != null)
                    {
                        // Properties may already hold the track-change entry from above. It is
                        // created here only when still null, so both keys can coexist.
                        if (lightItem.Properties == null)
                        {
                            lightItem.Properties = new Dictionary<string, string>();
                        }
                        lightItem.Properties.Add(ItemPropertiesEnum.SUBITEMS.ToString(), subItems);
                    }
                }

                // Attachments are copied as metadata only. BinaryData and Hash are set to null so
                // file contents are not sent with the tile.
                if (item.Attachments !=null && item.Attachments.Count > 0)
                {
                    if (view.Columns.Find(c => c.Name == "AttachCount") != null)
                    {
                        lightItem.Attachments = new List<Shared.Web.Common.Entities.Attachment>();
                        foreach (Shared.Web.Common.Entities.Attachment attachment in item.Attachments)
                        {
                            Shared.Web.Common.Entities.Attachment lightAttachment = new Shared.Web.Common.Entities.Attachment()
                            {
                                AttachID = attachment.AttachID,
                                DocID = attachment.DocID,
                                AttachType = attachment.AttachType,
                                Name = attachment.Name,
                                DisplayText = attachment.DisplayText,
                                BinaryData = null,
                                Hash = null
                            };
                            lightItem.Attachments.Add(lightAttachment);
                        }
                    }
                }

                lightItems.Add(lightItem);
            }

            Log.Info("Exiting ConvertToLightItem");

            return lightItems;
        }

        /// <summary>
        /// Runs the per-screen pipeline for every screen on its own task and blocks until all
        /// finish. Results are appended as tasks complete, so their order need not match the order
        /// of screens. A screen whose view is not found, or whose processing throws, is left out of
        /// the result. With an empty screen list, the result is empty.
        /// </summary>
        public List<TileData> GetMultiDashboardData(long delegateID, List<ScreenItem> screens, long solutionID = -1, long teamID = -1)
        {
            List<TileData> res = new List<TileData>();

            Log.DebugFormat("Entering GetMultiDashboardData, delegateID: {0}, solutionID: {1}, teamID: {2}, screens: {3}", delegateID, solutionID, teamID, "[" + string.Join(",", screens.Select(x => "{ ID: " + x.ID + ", Name: " + x.Name + ", Type: " + x.Type + " }")) + "]");

            // The principal is read once on the calling thread, and the tasks use the captured
            // value.
            PrincipalItem principal = PrincipalInfo.GetPrincipal();

            List<Task> taskList = new List<Task>();
            // List<T> is not safe for concurrent Add, so every task adds its tile under this lock.
            object lockObj = new object();

            foreach (var screen in screens)
            {
                // In C# each foreach iteration has its own screen variable, so every lambda sees
                // its own screen rather than the last one.
                taskList.Add(AsyncHelper.RunAsync(() =>
                {
                    try
                    {
                        Statistic statistic = new Statistic();
                        long statisticID = -1;
                        long viewID = screen.ID;
                        if (screen.Type == 2)
                        {
                            statisticID = screen.ID;
                            statistic = GetStatistic(delegateID, statisticID);
                            if (statistic != null)
                            {
                                viewID = statistic.ViewID;
                            }
                        }
                        ViewItem view = GetView(delegateID, viewID);
                        if (view != null)
                        {
                            Selected selected = new Selected()
                            {
                                DelegateID = delegateID,
                                ModuleKey = 0,
                                SolutionID = solutionID,
                                StageID = -1,
                                StatisticID = statisticID,
                                TeamID = teamID,
                                ViewID = viewID
                            };
                            ABTable table = GetStatisticTableOrColumns(principal.PrincipalID, delegateID, selected, ref view);

                            List<Item> items = GetGridData(principal.PrincipalID, delegateID, view, solutionID, false, teamID, statisticID, false);
                            List<LightItem> lightItems = ConvertToLightItem(items, screen.Type == 2, view);

                            TileData tileData = new TileData()
                            {
                                ID = screen.ID,
                                Type = screen.Type,
                                Items = lightItems
                            };

                            lock (lockObj)
                            {
                                res.Add(tileData);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and swallowed, so one failing screen does not
                        // fault Task.WaitAll; that tile is simply missing from the result.
                        Log.Error("Error in GetMultiDashboardData for screen: { ID: " + screen.ID + ", Name: " + screen.Name + ",Type: " + screen.Type + " }", ex);
                    }
                }));

            }

            Task[] tasks = taskList.ToArray();
            // The calling thread blocks here until every screen task has ended.
            Task.WaitAll(tasks);

            Log.DebugFormat("Exiting GetMultiDashboardData, data: {0}", "[" + string.Join(",", res.Select(x => "{ ID: " + x.ID + ", Type: " + x.Type + ", Number of items: " + x.Items.Count + " }")) + "]");
            
            return res;
        }

        /// <summary>
        /// Loads items for a view, optionally restricted to templateIDs and docIDs. For NEED or ALL
        /// views, a second query loads sub-items of the given templates, attaches them to their
        /// parents and filters the parents. The second query sets view.Query.DocType to ITEM and
        /// adds a parent condition to the caller's view, and these changes remain after return.
        /// </summary>
        public List<LightItem> GetExistingItemsData(long delegateID, List<long> templateIDs, long solutionID, PrincipalItem princiapl, ViewItem view, List<long> docIDs = null)
        {
            Log.DebugFormat("Entering GetExistingItemsData, delegateID: {0}, solutionID: {1}, templateIDs: {2} viewID: {3}", delegateID, solutionID, string.Join(",", templateIDs.ToArray()), view.ViewID);

            List<LightItem> lightItems = new List<LightItem>();

            if (view != null)
            {
                // Template restriction applies only to ITEM views at this stage. Other doc types
                // get templateIDs later, for the sub-item query.
                if (view.Query.DocType == DocTypes.ITEM && templateIDs.Count > 0) 
                {
                    view.Query.Types = templateIDs;
                }
                // This goes through DashboardModal.Modal, not this instance, and forwards docIDs
                // to restrict the first query.
                List<Item> items = DashboardModal.Modal.GetGridData(princiapl.PrincipalID, delegateID, view, solutionID, false, -1, -1, false, docIDs);
                lightItems = ConvertToLightItem(items, false, view);

                if (view.Query.DocType == DocTypes.NEED || view.Query.DocType == DocTypes.ALL) // Need view type includes subitems
                {
                    if (templateIDs.Count > 0 && lightItems.Count > 0)
                    {
                        // parentIDs comes from the full items list, which matches lightItems one
                        // to one.
                        IEnumerable<long> parentIDs = items.Select(i => i.DocID);
                        // The original doc type is saved before the query is switched to ITEM,
                        // because the final filter needs it.
                        DocTypes lastDocType = view.Query.DocType;
                        view.Query.DocType = DocTypes.ITEM;
                        view.Query.Types = templateIDs;
                        // All parent IDs are joined into one value. Example: parents 5 and 9 give
                        // Values ["5,9"] with Operator IN on the parent item's DocID.
                        view.Query.Conditions.Add(new Condition()
                        {
                            AndOr = "AND",
                            ParentItem = true,
                            Field = "DocID",
                            Operator = "IN",
                            Values = new List<string>() { string.Join(",", parentIDs) }
                        });

                        List<Item> subItemsRes = DashboardModal.Modal.GetGridData(princiapl.PrincipalID, delegateID, view, solutionID, false, -1, -1, false);
                        List<LightItem> subItems = ConvertToLightItem(subItemsRes, false, view);

                        foreach (LightItem lightItem in lightItems)
                        {
                            // A sub-item listing several parents can be attached under each
                            // matching parent.
                            List<LightItem> itemSameParent = subItems
                                .Where(sub => sub.ParentItems != null && sub.ParentItems.Select(pi => pi.DocID).Contains(lightItem.DocID))
                                .ToList();
                            lightItem.SubItems = new List<LightItem>();
                            // Tracks DocIDs already attached, so a sub-item returned more than
                            // once is added to this parent only once.
                            Dictionary<long, bool> subDocID = new Dictionary<long, bool>();
                            foreach (LightItem sameParent in itemSameParent)
                            {
                                if (!subDocID.ContainsKey(sameParent.DocID))
                                {
                                    lightItem.SubItems.Add(sameParent);
                                    subDocID.Add(sameParent.DocID, true);
                                }
                            }
                        }
                        // Keeps parents with at least one sub-item. In an ALL view, entries whose
                        // own DocType is ITEM also survive without sub-items. Example: in an ALL
                        // view, a need with no sub-items is dropped and a standalone item is kept.
                        lightItems = lightItems.Where(i => i.SubItems.Count > 0 || (lastDocType == DocTypes.ALL && i.DocType == (int)DocTypes.ITEM)).ToList();
                    }
                }
            }

            Log.Debug("Exiting GetExistingItemsData");

            return lightItems;
        }

        /// <summary>
        /// Returns the doc IDs matching the view. With reduceParentItems, each parent item's field
        /// fiedID is read for link IDs. These are appended to the caller's parentLinkIDs list, and
        /// the query is limited to them. parentTemplateContainsField is only ever set to true here,
        /// never reset, so a true passed in stays true.
        /// </summary>
        public List<long> GetExistingDocIDsData(long delegateID, List<long> templateIDs, long solutionID, PrincipalItem princiapl, ViewItem view, bool reduceParentItems, List<long> parentIDs, long fiedID, List<long> parentLinkIDs, ref bool parentTemplateContainsField)
        {
            Log.DebugFormat("Entering GetExistingDocIDsData, delegateID: {0}, solutionID: {1}, templateIDs: {2}, reduceParentItems: {3}, parentIDs: {4}, fiedID: {5}: viewID: {6}", delegateID, solutionID, string.Join(",", templateIDs.ToArray()), reduceParentItems, string.Join(",", parentIDs.ToArray()), fiedID, view.ViewID);

            if (reduceParentItems)
            {
                foreach (long parentID in parentIDs)
                {
                    // Parents that GetItem cannot return are skipped.
                    Item parentItem = WebModal.Modal.GetItem(delegateID, parentID, false, -1, false);
                    if (parentItem != null)
                    {
                        Shared.Web.Common.Entities.Templates.FieldValue fieldValue = parentItem.FieldsValues.FirstOrDefault(f => f.FieldID == fiedID);
                        // Finding the field with a non-null value on any parent marks the field as
                        // present, even if no link ID is then parsed from it.
                        if (fieldValue != null && fieldValue.Value != null)
                        {
                            parentTemplateContainsField = true;
                            // The value is split into entries on "||", and each entry on "|". The
                            // second part is parsed as a long. Example: "A|12||B|34" yields 12 and
                            // 34. Entries without "|", or with a non-numeric second part, are
                            // skipped.
                            string[] arrKeyValuePair = fieldValue.Value.Split(new string[] { "||" }, StringSplitOptions.None);
                            foreach (string keyValuePair in arrKeyValuePair)
                            {
                                string[] keyValueSplit = keyValuePair.Split('|');
                                if (keyValueSplit.Length > 1)
                                {
                                    string ID = keyValueSplit[1];
                                    long linkID;
                                    if (long.TryParse(ID, out linkID))
                                    {
                                        parentLinkIDs.Add(linkID);
                                    }
                                }
                            }
                        }
                    }
                }
                // The DocID IN restriction is added only when the field was found and at least one
                // link ID was collected.
                if (parentTemplateContainsField && parentLinkIDs.Count > 0)
                {
                    view.Query.Conditions.Add(new Condition()
                    {
                        AndOr = "AND",
                        Field = "DocID",
                        Operator = "IN",
                        Values = new List<string>() { string.Join(",", parentLinkIDs) }
                    });
                }
            }

            List<long> res = new List<long>();
            if (view != null)
            {
                // When the field was found but no link IDs parsed, the query is skipped and an
                // empty list is returned. When no parent had the field, the query runs without the
                // link restriction.
                if (!parentTemplateContainsField || parentLinkIDs.Count > 0)
                {
                    // As in GetExistingItemsData, templateIDs narrow the query only for ITEM
                    // views.
                    if (view.Query.DocType == DocTypes.ITEM && templateIDs.Count > 0)
                    {
                        view.Query.Types = templateIDs;
                    }
                    res = GridLogic.Modal.GetDocIDsByView(delegateID, view);
                    if (reduceParentItems && parentTemplateContainsField)
                    {
                        // The result is filtered again in memory, so only IDs present in
                        // parentLinkIDs are returned.
                        res = res.Where(i => parentLinkIDs.Contains(i)).ToList();
                    }
                }
            }

            Log.Debug("Exiting GetExistingDocIDsData");

            return res;
        }
    }
}
