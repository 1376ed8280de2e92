/*
 * Loads dashboard grid data and the defaults that drive it. GetItemsBySubType and GetItemHierarchy
 * build a ViewItem with their own conditions and pass it to GetGridItems. GetGridItems gets SQL
 * from GridLogic and runs it in a transaction that is rolled back rather than committed. It reads
 * a fixed sequence of result sets, merges list values into lookup values, fills the items, adds
 * extra columns and sorts them. GetGridData calls GetGridItems once, and again against an archive
 * database when archiving is enabled and requested. GetMyWeek, GetDefaultValues,
 * getStatisticViewID and getDelegateNotificationOptions resolve per-user dashboard settings from
 * the database, cookie values and delegation rows.
 */
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using Dapper;
using fastJSON;
using Newtonsoft.Json;

using NPoco;

using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using SelraNia.Server.Calculations;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        /// <summary>
        /// Returns the Items collection correlative to the request.
        /// </summary>
        /// <param name="delegateID">The delegateID used to get Items from cache.</param>
        /// <param name="solutionID">The solutionID the grid is placed at.</param>
        /// <param name="templateID">The templateID used to filter templates.</param>
        /// <param name="fieldValue">The fieldValue used to filter templates.</param>
        /// <param name="groupID">The groupID used for grouping the grid if needed. </param>
        /// <returns>Items</returns>
        public object GetItemsBySubType(long delegateID, long solutionID, long templateID, List<String> fieldValue, long groupID = -1)
        {
            Log.Debug("Entering GetItemsBySubType parameters are: " +
                    "DelegateID: " + delegateID +
                    ", solutionID: " + solutionID +
                    ", templateID: " + templateID +
                    ", fieldValue " + fieldValue + 
                    ", groupID " + groupID);

            // Get the Principal
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);

            // Get the Templates
            TemplatesFields templates = TemplateModal.Modal.GetTemplates(delegateID, true);

            // t is the template with the requested ID, st is the sub type sharing that template
            // ID, and f is the field the template names as its sub-items field; f is null whenever
            // the template is not found.
            Template t = templates.Templates.Find(i => i.TemplateID == templateID);
            SubType st = templates.SubTypes.Find(i => i.TemplateID == templateID);
            Field f = t != null ? templates.Fields.Find(i => i.FieldID == t.SubItemsFieldID) : null;

            // items stays null when no template matches templateID, so the caller receives null
            // rather than an empty list.
            List<Item> items = null;
            if (t != null)
            {
                //set all fields to be part of view
                ViewItem view = new ViewItem();
                // The view's columns are taken from the sub type's column set, so every sub type
                // column becomes part of the grid.
                view.Columns = st.Columns;

                // Any date range is replaced with an empty period, DateTime.MinValue bounds and no
                // date field.
                view.Query.DateRange = new DateRange()
                {
                    Period = PeriodEnum.Empty,
                    StartDate = DateTime.MinValue,
                    EndDate = DateTime.MinValue,
                    DateField = ""
                };

                //Condition for subItem dataType fieldID in AB1129
                view.Query.Conditions = new List<ConditionBase>();

                // additionalSQL is left empty and is passed through to GetGridItems unchanged.
                string additionalSQL = "";

                // The field-value condition is added only when values are supplied and the
                // sub-items field exists; otherwise only the template condition added below
                // filters the rows.
                if (fieldValue != null && fieldValue.Count > 0 && f != null)
                {
                    // type and op stay empty strings for any data type other than the three
                    // handled cases, and the condition is still added with those empty values.
                    var type = "";
                    var op = "";
                    switch (f.DataType)
                    {
                        // A boolean field is matched with a plain equality on the supplied value.
                        case DataTypeEnum.DB_BOOLEAN:
                            type = "Boolean";
                            op = "=";
                            break;
                        // Lookups match with IN over all values, but when the first value is "0"
                        // or "-1" the operator becomes IsEmpty; for example ["-1"] gives IsEmpty
                        // while ["5","7"] gives IN 5,7. Only the first element is inspected.
                        case DataTypeEnum.DB_LOOKUP:
                            type = "Lookup";
                            op = "IN";
                            if (fieldValue[0] == "0" || fieldValue[0] == "-1")
                            {
                                op = "IsEmpty";
                            }
                            break;
                        // Multi lookups follow the same rule as single lookups, but a null first
                        // value also switches the operator to IsEmpty.
                        case DataTypeEnum.DB_MULTI_LOOKUP:
                            type = "MultiLookup";
                            op = "IN";
                            if (fieldValue[0] == "0" || fieldValue[0] == "-1" || fieldValue[0] == null)
                            {
                                op = "IsEmpty";
                            }
                            break;
                    }

                    // The condition targets the sub-items field by its numeric ID written as a
                    // string, and it carries the whole fieldValue list as its values.
                    Condition fieldValueCon = new Condition()
                    {
                        Field = t.SubItemsFieldID.ToString(),
                        Type = type,
                        Values = fieldValue,
                        Operator = op
                    };
                    view.Query.Conditions.Add(fieldValueCon);
                }

                // ParentItem is set and TemplateName is compared with the template ID, restricting
                // results to items of the requested template. The condition is joined with AND to
                // any field-value condition before it.
                Condition subTypeCon = new Condition()
                {
                    AndOr = "AND",
                    ParentItem = true,
                    Field = "TemplateName",
                    Values = new List<string>() { templateID.ToString() },
                    Operator = "IN"
                };

                view.Query.Conditions.Add(subTypeCon);

                //group subItem by or not
                Log.Debug("groupID:" + groupID);

                // A positive groupID is kept only if grouping is possible. It falls back to -1
                // when GroupFieldID returns 0 or the template has no field relation to that field.
                // For example, groupID 12 with group field 40 and no relation for this template
                // and field 40 becomes -1.
                if (groupID > 0)
                {
                    long groupFieldID = GroupFieldID();
                    Log.Debug("groupFieldID:" + groupFieldID);
                    if (groupFieldID == 0)
                    {
                        Log.Debug("groupFieldID == 0");
                        groupID = -1;
                    }
                    else if (!templates.FieldRelations.Exists(i => i.TemplateID == t.TemplateID && i.FieldID == groupFieldID))
                    {
                        Log.Debug("groupFieldID not Exists in templates.FieldRelations");
                        groupID = -1;
                    }
                }

                // The query runs for the current principal with no dispatch mode, no statistic and
                // no tree view.
                items = GetGridItems(principal.PrincipalID, delegateID, view, solutionID, false, groupID, -1, false, additionalSQL);
            }

            return items;
        }

        /// <summary>
        /// GetGridItems builds the query with GridLogic, runs it on one connection and transaction,
        /// and turns the result sets into items. The order of Read calls below must match the order
        /// in which GetDataQuery's SQL emits its result sets.
        /// </summary>
        public List<Item> GetGridItems(long principalID, long delegateID, ViewItem viewItem, long solutionID = -1, bool dispachMode = false, long groupID = -1, long statisticID = -1, bool isTreeView = false, string additionalSQL = "", List<long> ids = null, List<long> affectingDocIDs = null, int relation = 0, bool isMobile=false, int count=0)
        {
            // The timeout comes from the DefaultCommandTimeout server setting, defaulting to 600,
            // and is passed to Dapper as commandTimeout in seconds.
            int defaultCommandTimeout = SettingsModal.Modal.GetServerSettings("DefaultCommandTimeout", 600);
            Log.Debug("Entering GetGridItems parameters are: " +
                    "principalID: " + principalID +
                    ", delegateID: " + delegateID +
                    ", viewID: " + viewItem.ViewID +
                    ", solutionID: " + solutionID +
                    ", dispachMode: " + dispachMode +
                    ", groupID: " + groupID +
                    ", defaultCommandTimeout: " + defaultCommandTimeout);

            List<Item> docs = new List<Item>();

            // Create a Stopwatch to time the various stages of the method
            Stopwatch stopwatch = Stopwatch.StartNew();

            // This mark is read right after the stopwatch starts, with no cache lookup in between,
            // so it records only the starting offset.
            TimeSpan timerAfterGettingCachedItems = stopwatch.Elapsed;
            TimeSpan timerAfterGettingItemsFromDB;
            TimeSpan timerAfterMergingListValues;
            TimeSpan timerAfterSettingItemInfo;

            // Get a connection to the DB
            string sql;
            // parameters is filled through the out argument of GetDataQuery and must be sent with
            // that same SQL text.
            DynamicParameters parameters;
            //will not use cache in this case since it returns a new datatable every time and fails on InsertIdsBulkCopy
            sql = GridLogic.Modal.GetDataQuery(principalID, delegateID, viewItem, out parameters, solutionID, dispachMode, groupID, additionalSQL, statisticID, ids, isTreeView, null, false, affectingDocIDs, relation, isMobile, count);

            TimeSpan timerAfterBuildingSQL = stopwatch.Elapsed;

            using (var conn = GetConn())
            {
            // The connection is opened explicitly because a transaction is begun on it before any
            // query runs.
            conn.Open();

            // The bulk copy and the query share this transaction so the query can see what the
            // bulk copy writes. The rollback at the end discards it.
            using (SqlTransaction transaction = conn.BeginTransaction())
            {

            // The requested ids are handed to InsertIdsBulkCopy before the main query runs,
            // because the query executes afterwards in the same transaction.
            GridLogic.Modal.InsertIdsBulkCopy(ids, conn, transaction);

            // Query for the items Dapper multiple results
            using (var results = conn.QueryMultiple(sql, parameters, transaction, commandTimeout: defaultCommandTimeout, commandType: CommandType.Text))
            {
                // Dapper's multi-result reader returns sets strictly in sequence, so each Read
                // consumes the next set. Adding, removing or reordering a set in the SQL requires
                // the same change here.
                var docsList = results.Read<Item>().ToList();
                var itemDocRights = results.Read<ItemProperties>().ToList();
                var rawValues = results.Read<RawFieldValue>().ToList();
                var fieldLists = results.Read<ABFieldList>().ToList();

                // Six key-value sets follow. The first, third, fifth and sixth feed rawKeyFields,
                // and the second and fourth feed the list values of calculated user-list fields.
                var rawKeyFields = results.Read<RawFieldKeyValue>().ToList();
                var rawKeyFieldsForCalculatedUserListFields = results.Read<RawFieldKeyValue>().ToList();

                rawKeyFields.AddRange(results.Read<RawFieldKeyValue>().ToList());
                rawKeyFieldsForCalculatedUserListFields.AddRange(results.Read<RawFieldKeyValue>().ToList());
                rawKeyFields.AddRange(results.Read<RawFieldKeyValue>().ToList());
                rawKeyFields.AddRange(results.Read<RawFieldKeyValue>().ToList());

                var parentItem = results.Read<ParentItem>().ToList();
                var parentFieldValues = results.Read<ParentFieldValue>().ToList();
                var itemsUserRights = results.Read<ItemDocRight>().ToList();
                var itemsUniqueData = results.Read<ItemUniqueData>().ToList();
                var extraColumns = results.Read<ItemAdditionalData>().ToList();

                // The tracked-changes set is read only when the view has tracked field IDs; the
                // SQL must emit that set under the same condition or later reads would misalign.
                List<ABTrackChange> trackedValues = null;
                if (viewItem.TrackedFieldIDs != null && viewItem.TrackedFieldIDs.Count > 0)
                    trackedValues = results.Read<ABTrackChange>().ToList();

                timerAfterGettingItemsFromDB = stopwatch.Elapsed;
                // Merging happens before SetItemInfo, so items receive list values in place of the
                // matching lookup values for list fields.
                rawKeyFields = GetMergedLookupValuesList(rawKeyFields, rawKeyFieldsForCalculatedUserListFields, fieldLists);
                timerAfterMergingListValues = stopwatch.Elapsed;

                // SetItemInfo fills the objects in docsList from the other result sets; the same
                // objects are then copied into docs.
                GridLogic.Modal.SetItemInfo<Item>(delegateID, docsList, itemDocRights, rawValues, rawKeyFields, parentItem, parentFieldValues, itemsUserRights, itemsUniqueData, extraColumns, trackedValues, isTreeView);

                timerAfterSettingItemInfo = stopwatch.Elapsed;

                docs.AddRange(docsList);

                // Rolling back discards everything written in this transaction, including the
                // bulk-copied ids, so the grid read leaves no rows behind.
                transaction.Rollback();
            }
            }
            }

            // Extra column info and sorting run after the connection is disposed and work on the
            // list in place through ref; count is passed to the sort step.
            GridLogic.Modal.AddExtraColumnInfoToItems(principalID, delegateID, ref docs, viewItem);
            TimeSpan timerAfterAddingExtraColumns = stopwatch.Elapsed;

            GridLogic.Modal.SortItems(ref docs, viewItem, count);
            TimeSpan timerAfterSortItems = stopwatch.Elapsed;

            Log.DebugFormat("Exiting GetGridItems, \r\ntimerAfterGettingCachedItems: {0}\r\ntimerAfterBuildingSQL: {1}, \r\ntimerAfterGettingItemsFromDB: {2}, \r\ntimerAfterMergingListValues: {3}, \r\ntimerAfterSettingItemInfo: {4}, \r\ntimeAfterAddingExtraColumns: {5},\r\ntimeAfterSortItems: {6}",
                timerAfterGettingCachedItems, timerAfterBuildingSQL, timerAfterGettingItemsFromDB, timerAfterMergingListValues, timerAfterSettingItemInfo, timerAfterAddingExtraColumns, timerAfterSortItems);

            return docs;
        }

        /// <summary>
        /// Merges entries keyed by DocID, FieldID and Key. Fields listed in fieldLists take the
        /// list entry matching a lookup entry and drop lookup entries with no match; other fields
        /// keep their lookup entries. Unused list entries are appended. Example with list field 9:
        /// lookup (1,9,3) gets the list entry (1,9,3); lookup (1,9,4) with no list entry is
        /// dropped; unused list (2,9,5) is appended; lookup (1,8,2) is kept.
        /// </summary>
        public List<RawFieldKeyValue> GetMergedLookupValuesList(List<RawFieldKeyValue> lookupValues, List<RawFieldKeyValue> listValues, List<ABFieldList> fieldLists)
        {
            List<RawFieldKeyValue> mergedList = new List<RawFieldKeyValue>();
            Dictionary<long, long> listFields = new Dictionary<long, long>();

            foreach (ABFieldList fieldList in fieldLists)
            {
                // Only the field IDs matter for merging; when a field appears with several lists,
                // the first ListID is stored and the rest are ignored.
                if (!listFields.ContainsKey(fieldList.FieldID))
                {
                    listFields.Add(fieldList.FieldID, fieldList.ListID);
                }
            }

            Dictionary<string, RawFieldKeyValue> lvDict = new Dictionary<string, RawFieldKeyValue>();

            HashSet<string> usedListValues = new HashSet<string>();
            foreach (RawFieldKeyValue lv in listValues)
            {
                // When list entries share a DocID, FieldID and Key, only the first is stored for
                // replacing lookups.
                if (!lvDict.ContainsKey(lv.DocID + "_" + lv.FieldID + "_" + lv.Key))
                {
                    lvDict.Add(lv.DocID + "_" + lv.FieldID + "_" + lv.Key, lv);
                }
            }

            foreach (RawFieldKeyValue lv in lookupValues)
            {
                if (listFields.ContainsKey(lv.FieldID))
                {
                    if (lvDict.ContainsKey(lv.DocID + "_" + lv.FieldID + "_" + lv.Key))
                    {
                        if (!usedListValues.Contains(lv.DocID + "_" + lv.FieldID + "_" + lv.Key))
                        {
                            usedListValues.Add(lv.DocID + "_" + lv.FieldID + "_" + lv.Key);
                        }
                        // Each matching lookup entry adds the stored list entry, so duplicate
                        // lookup entries add that same object more than once.
                        mergedList.Add(lvDict[lv.DocID + "_" + lv.FieldID + "_" + lv.Key]);
                    }
                }
                else
                {
                    mergedList.Add(lv);
                }
            }

            // Every list entry whose key was not used by a lookup is appended, including all
            // copies of duplicate keys; entries with a used key are not appended again.
            foreach (RawFieldKeyValue lv in listValues)
            {
                if (!usedListValues.Contains(lv.DocID + "_" + lv.FieldID + "_" + lv.Key))
                {
                    mergedList.Add(lv);
                }
            }

            return mergedList;
        }

        /// <summary>
        /// GetGridData returns live items and, when archiving applies, the same query run against
        /// the archive database appended after them.
        /// </summary>
        internal List<Item> GetGridData(long principalID, long delegateID, ViewItem view, long solutionID = -1, bool dispachMode = false, long groupID = -1, long statisticID = -1, bool isTreeView = false, List<long> ids = null)
        {
            ViewItem viewItem = view;
            Log.Debug("Entering GetGridData parameters are: " +
                    "principalID: " + principalID +
                    ", delegateID: " + delegateID +
                    ", viewID: " + viewItem.ViewID +
                    ", solutionID: " + solutionID +
                    ", dispachMode: " + dispachMode +
                    ", groupID: " + groupID +
                    ", statisticID: " + statisticID +
                    ", isTreeView: " + isTreeView +
                    ", ids: " + (ids != null ? string.Join(",", ids) : "null"));

            List<Item> docs = new List<Item>();

            var items = GetGridItems(principalID, delegateID, viewItem, solutionID, dispachMode, groupID, statisticID, isTreeView, "", ids);
            docs.AddRange(items);

            // Archived items are added only when the ArchiveEnabled setting is on, the view asks
            // for archived items, and ArchiveDatabaseName is not blank.
            var archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
            if (archiveEnabled && viewItem.Query.ShowArchived != ArchiveEnum.Empty)
            {
                string dbName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
                if (!string.IsNullOrWhiteSpace(dbName))
                {
                    // viewItem is the caller's view object, so the ArchiveDB prefix set here stays
                    // on that view after this method returns.
                    viewItem.Query.ArchiveDB = dbName + ".";
                    var itemsArchive = GetGridItems(principalID, delegateID, viewItem, solutionID, dispachMode, groupID, statisticID, isTreeView, "", ids);
                    // Each archived item gets the IsArchived property set to "True" and its folder
                    // ID set to the Archive folder.
                    itemsArchive.ForEach(i => { i.SetProperty(ItemPropertiesEnum.IsArchived, true.ToString()); i.Folder.ID = (long)FolderEmumType.Archive; });
                    docs.AddRange(itemsArchive);
                }
            }

            Log.Debug("Exiting GetGridData viewID: " + viewItem.ViewID + ", Docs Count: " + docs.Count);
            return docs;
        }

        /// <summary>
        /// Returns a list of a docsHierarchy tree documents with a specific viewID
        /// </summary>
        /// <param name="delegateID">The principal the request is delegated to.</param>
        /// <param name="docID">The central docID of the tree.</param>
        /// <param name="viewID">The viewID we want to use.</param>
        /// <param name="teamID">The teamID of the team from which we want to extract the docHierarchy.</param>
        /// <returns>Item</returns>
        public List<Item> GetItemHierarchy(long delegateID, long docID, long viewID, long teamID)
        {
            // Get the Principal
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);

            Log.Debug("Entering GetItemHierarchy parameters are: " +
                    "principalID: " + principal.PrincipalID +
                    ", delegateID: " + delegateID +
                    ", viewID: " + viewID +
                    ", teamID: " + teamID);

            // hierarchy stays null when the document or the view cannot be found.
            Item doc = WebModal.Modal.GetItem(delegateID, docID);
            List<Item> hierarchy = null;
            if (doc != null)
            {
                ViewItem view = GetView(delegateID, viewID);
                if (view != null)
                {
                    // The view's own conditions are replaced with a single DocID equality on the
                    // central document.
                    view.Query.Conditions = new List<ConditionBase>();

                    Condition mapCon = new Condition()
                    {
                        Field = "DocID",
                        Operator = "=",
                        Values = new List<string>() { docID.ToString() }
                    };

                    view.Query.Conditions.Add(mapCon);

                    // teamID is passed as the grouping ID and tree-view mode is on, so GridLogic
                    // builds the hierarchy around that document.
                    hierarchy = GetGridItems(principal.PrincipalID, delegateID, view, -1, false, teamID, -1, true);
                }
            }

            return hierarchy;
        }

        /// <summary>
        /// Returns the tasks of the principal for the coming work days, grouped by day
        /// </summary>
        /// <param name="principalID">The principal whose week is requested.</param>
        /// <returns>List of MyWeekDayItem</returns>
        public List<MyWeekDayItem> GetMyWeek(long principalID)
        {
            // Tasks come from a stored procedure called with the principal and the number 6. The
            // day list below also holds six working days.
            Log.Debug("Entering GetMyWeek parameters are: " +
                "principalID: " + principalID);

            var db = GetDB();
            // Create the query
            Sql sql = StoredProcedures.SelraNia.DASHGetMyWeek(principalID, 6);

            // Query the Db
            List<MyWeekItem> MyWeekTasks = db.Fetch<MyWeekItem>(sql);

            //create all the days of the week
            Dictionary<DateTime, MyWeekDayItem> myWeekDayItems = new Dictionary<DateTime, MyWeekDayItem>();

            var principal = GetPrincipal(principalID);
            List<int> dontCountDays = new List<int>();

            // Excluded weekdays depend on the principal's work week: MON_FRI skips Saturday and
            // Sunday, SUN_THU skips Friday and Saturday, and any other case, including a missing
            // principal, skips only Saturday.
            if(principal != null && principal.WorkWeek.WorkDays == MON_FRI)
            {
                dontCountDays.Add((int)DayOfWeek.Saturday);
                dontCountDays.Add((int)DayOfWeek.Sunday);
            }
            else if (principal != null && principal.WorkWeek.WorkDays == SUN_THU)
            {
                dontCountDays.Add((int)DayOfWeek.Friday);
                dontCountDays.Add((int)DayOfWeek.Saturday);
            }
            else
            {
                dontCountDays.Add((int)DayOfWeek.Saturday);
            }

            int dayCount = 0;
            int dayAdjustments = 0;
            // Six working days are built from today onward, skipping excluded weekdays. For
            // example, a MON_FRI principal on a Friday gets Fri, Mon, Tue, Wed, Thu and the next
            // Fri.
            while (dayCount < 6)
            {
                DateTime date = DateTime.Now.Date.AddDays(dayCount + dayAdjustments);
                if (dontCountDays.Contains((int)date.DayOfWeek))
                {
                    dayAdjustments++;
                }
                else
                {
                    myWeekDayItems[date] = new MyWeekDayItem()
                    {
                        Date = date
                    };
                    dayCount++;
                }
            }

            //add the dates
            MyWeekTasks.ForEach(item =>
            {
                // Tasks are matched to days by their exact DueDate value against the midnight
                // dates built above. A task with no matching entry gets its own day entry, so the
                // result can hold more than six days.
                if (!myWeekDayItems.ContainsKey(item.DueDate))
                {
                    myWeekDayItems[item.DueDate] = new MyWeekDayItem()
                    {
                        Date = item.DueDate
                    };
                }

                myWeekDayItems[item.DueDate].DayItems.Add(item);
            });

            // Return the Items
            List<MyWeekDayItem> daysWeek = myWeekDayItems.Values.ToList();

            Log.Debug("Exiting GetMyWeek");
            return daysWeek;
        }

        /// <summary>
        /// Returns ViewID and SolutionID used by the client on the Dashboard
        /// </summary>
        /// <param name="userID">The userID which is not delegated, so his rights are considered.</param>
        /// <param name="viewID">The viewID which indicates what view is required. Can be -1.</param>
        /// <param name="refresh">Used to refresh the cache.</param>
        /// <param name="solutionID">The solutionID which indicates what solution is required. Can be -1.</param>
        /// <returns>Fills in viewID and solutionID</returns>
        private void GetDefaultValues(ref long userID, bool refresh, ref long viewID, ref long solutionID, ref long groupID, ref ModuleTypeEnum dashboardType, ref long statisticID)
        {
            // Get the Principal
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);

            // Cookie values are consulted only when the view or the solution is -1; otherwise
            // every ref argument is returned unchanged.
            Log.Debug("Entering GetDefaultValues parameters are: " +
                    "userID: " + userID +
                    ", refresh: " + refresh +
                    ", viewID: " + viewID +
                    ", solutionID: " + solutionID +
                    ", groupID: " + groupID +
                    ", dashboardType: " + dashboardType +
                    ", statisticID " + statisticID);

            if (viewID == -1 || solutionID == -1)
            {
                long viewIDFromCookie;
                long solutionIDFromCookie;
                long userIDFromCookie;
                long groupIDFromCookie;
                ModuleTypeEnum dashboardTypeFromCookie;
                long statisticIDFromCookie;
                GetCookie(out userIDFromCookie, out solutionIDFromCookie, out viewIDFromCookie, out groupIDFromCookie, out dashboardTypeFromCookie, out statisticIDFromCookie);

                // A groupID of -2 takes the cookie value, while -1 is kept as an explicit choice
                // of no grouping.
                groupID = groupID == -2 ? groupIDFromCookie : groupID; //do not change our choice of groupby (-1)
                viewID = viewID == -1 ? viewIDFromCookie : viewID;
                statisticID = statisticID == -1 ? statisticIDFromCookie : statisticID;
                // Within this branch the dashboard type is always overwritten with the cookie
                // value.
                dashboardType = dashboardTypeFromCookie;

                // The user switches to the cookie's user only when the request is for the current
                // principal and that cookie user is one of the principal's delegates or performing
                // delegates.
                if (userID == principal.PrincipalID && userIDFromCookie != -1)
                {
                    if (IsMyDelegate(userIDFromCookie) || IsMyPerformingDelegate(userIDFromCookie))
                    {
                        userID = userIDFromCookie;
                    }
                }

                // A positive requested solution wins over the cookie. Then -1 becomes -2 (first
                // solution with rights) and other values up to 0 become -1 (none). For example,
                // cookie -1 gives the first solution, cookie 0 gives -1, and cookie 7 gives 7.
                long defaultSolutionID = solutionIDFromCookie;
                if (solutionID > 0)
                {
                    defaultSolutionID = solutionID;
                    if (solutionID == -1)
                    {
                        solutionID = 0;
                    }
                }

                // Give the default solution
                if (defaultSolutionID == -1)
                {
                    defaultSolutionID = -2; // Give me the last solution I had rights
                }
                else if (defaultSolutionID <= 0)
                {
                    defaultSolutionID = -1;
                }

                //get the defaultsolution and view
                if (defaultSolutionID == -2)
                {
                    Log.Debug("GetDefaultValues - getting first solution for solutionID: " + userID);
                    // The solution list is fetched for the current principal, not the possibly
                    // switched userID, and its first entry is used.
                    List<SolutionItem> solutions = DashboardModal.Modal.GetAllSolutions(principal.PrincipalID, refresh, true);
                    if (solutions != null && solutions.Count > 0)
                    {
                        solutionID = solutions[0].SolutionID;
                    }
                    else
                    {
                        Log.Error("No Solutions were found!!! userID: " + userID);
                        solutionID = -1;
                    }
                }
                else
                {
                    solutionID = defaultSolutionID > 0 ? defaultSolutionID : -1;
                }

                // If the resolved view no longer exists, its ViewID comes back as -1 and the first
                // view of the resolved user and solution is used; 0 means none was found.
                ViewItem view = GetView(userID, viewID, refresh);
                if (view.ViewID == -1)
                {
                    // The viewID from Cookie doesnt exist anymore!
                    // Get the first
                    List<ViewItem> list = GetAllViews(userID, solutionID);
                    if (list != null && list.Count > 0)
                    {
                        viewID = list[0].ViewID;
                    }
                    else
                    {
                        Log.Error("No Views were found!!! userID: " + userID);
                        viewID = 0;
                    }
                }
            }

            Log.Debug("Exiting GetDefaultValues userID : " + userID + ", Default ViewID: " + viewID + ", Default SolutionID: " + solutionID);
        }
        /// <summary>
        /// An unknown statisticID is reset to -1, and the first statistic in the list is then
        /// chosen. Either way the chosen statistic's view is returned. With an empty list, both the
        /// view and statisticID end as -1.
        /// </summary>
        private long getStatisticViewID(ref long statisticID, List<Statistic> statistics)
        {
            Log.Debug("Entering getStatisticViewID, statisticID: " + statisticID + ", statistics: " + "[" + string.Join(",", statistics.Select(s => s.StatisticID)) + "]");
            long viewID = -1;

            // Validation of existent statistic for the user
            if (!statistics.Select(s => s.StatisticID).Contains(statisticID))
            {
                statisticID = -1;
            }

            // Get view from Statistic 
            if (statistics.Count > 0)
            {
                foreach (Statistic statisticItem in statistics)
                {
                    if (statisticID == -1)
                    {
                        statisticID = statisticItem.StatisticID;
                        viewID = statisticItem.ViewID;
                        break;
                    }
                    else if (statisticItem.StatisticID == statisticID)
                    {
                        viewID = statisticItem.ViewID;
                        break;
                    }
                }
            }
            Log.Debug("Exiting getStatisticViewID, ViewID: " + viewID + ", StatisticID: " + statisticID);
            return viewID;
        }

        /// <summary>
        /// Returns the notification options avaliable for this delegation so that each user in an email chain can turn off emails related to this delegated user
        /// </summary>
        /// <param name="principalID">The principalID of the logged in user.</param>
        /// <param name="delegateID">The delegateID the request is delegated to.</param>
        /// <returns>EmailNotificationOptionsEnum</returns>
        public EmailNotificationOptionsEnum getDelegateNotificationOptions(long principalID, long delegateID)
        {
            Log.Debug("Entering getDelegateNotificationOptions parameters are: " +
                    "principalID: " + principalID +
                    ", delegateID: " + delegateID);

            EmailNotificationOptionsEnum response = EmailNotificationOptionsEnum.Empty;

            // Options are read only for a real delegation: different IDs and a delegateID other
            // than -1. Otherwise the result is Empty.
            if (principalID != delegateID && delegateID != -1)
            {
                var db = WebModal.Modal.GetDB();
                List<ABPrincipalRight> principalRight = db.FetchWhere<ABPrincipalRight>(x => x.PrincipalID == delegateID && x.PrincipalIDWithRights == principalID);
                // Only the first matching rights row is used, and a null option value leaves the
                // response as Empty.
                if (principalRight.Count > 0)
                {
                    if (principalRight[0].EmailNotificationOptions.HasValue)
                    {
                        response = (EmailNotificationOptionsEnum)principalRight[0].EmailNotificationOptions.Value;
                    }
                }
            }

            Log.Debug("Exiting getDelegateNotificationOptions res: " + response);
            return response;
        }
    }
}
