/*
 * Prepares statistic views, stores statistic access rights, loads documents by key field, keeps
 * dashboard labels per language, and tracks whether monitored users are online. The two private
 * helpers change a ViewItem in place: one replaces its tracked field list based on the statistic's
 * axes, the other adds any missing columns a statistic needs. Every save method writes to the
 * database and then returns the matching getter's result, so callers get the stored state rather
 * than their own input. Monitoring works as a cycle: SaveMonitoredPrincipals decides who is
 * monitored, SetMonitorStatus records status, and ValidatePrincipalStatus rejects a monitored
 * principal whose stored status is not Online.
 */
using SelraNia.Server.Calculations;
using NPoco;
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using System.Threading;
using System.Data;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using System.Reflection;
using SelraNia.Shared.Web.Common.Entities.Enums;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        #region ** Methods **

        #region * Private *

        /// <summary>
        /// Picks the field IDs to track from the axis that is not "Timeline", checking X first,
        /// then Y, then a series field whose name starts with "Period". If none of these match, the
        /// list is left empty. delegateID is only logged.
        /// </summary>
        private void addViewTrackedFieldsIfNeededInStatistic(long delegateID, Statistic statistic, ref ViewItem viewItem)
        {
            Log.Debug("Entering addViewTrackedFieldsIfNeededInStatistic parameters are: delegateID: " + delegateID +
                ", statistic: " + statistic.StatisticID + ", viewID: " + viewItem.ViewID);
            // The list is replaced rather than added to, so every call starts fresh and drops any
            // tracked IDs set earlier.
            viewItem.TrackedFieldIDs = new List<string>();
            if (statistic.AxisXField == "Timeline")
            {
                long statFieldID;
                // Numeric IDs are parsed and printed again, so "0042" is stored as "42". Names
                // that are not numbers, such as system fields, are kept as they are.
                if (long.TryParse(statistic.AxisYField, out statFieldID))
                {
                    viewItem.TrackedFieldIDs.Add(statFieldID.ToString());
                }
                else
                {
                    viewItem.TrackedFieldIDs.Add(statistic.AxisYField);
                }
                // "-1" is both the default and the "no grouping" marker. The null check also
                // covers a property stored with no value.
                string groupPeriodFieldID = statistic.GetProperty(StatisticPropertiesEnum.AxisXFieldGroup, "-1");
                if (groupPeriodFieldID != null && groupPeriodFieldID != "-1")
                {
                    if (long.TryParse(groupPeriodFieldID, out statFieldID))
                    {
                        viewItem.TrackedFieldIDs.Add(statFieldID.ToString());
                    }
                    else
                    {
                        viewItem.TrackedFieldIDs.Add(groupPeriodFieldID);
                    }
                }
            }
            else if (statistic.AxisYField == "Timeline")
            {
                long statFieldID;
                if (long.TryParse(statistic.AxisXField, out statFieldID))
                {
                    viewItem.TrackedFieldIDs.Add(statFieldID.ToString());
                }
                else
                {
                    viewItem.TrackedFieldIDs.Add(statistic.AxisXField);
                }
            }
            else if (!string.IsNullOrEmpty(statistic.SeriesField) && statistic.SeriesField.IndexOf("Period") == 0)
            {
                // Unlike the Timeline branches, this branch adds the secondary group value only
                // when it parses as a number; a non-numeric value adds nothing.
                if (statistic.GetProperty(StatisticPropertiesEnum.SecondaryAxisYFieldGroup, "-1") != "-1")
                {
                    string groupPeriodFieldID = statistic.GetProperty(StatisticPropertiesEnum.SecondaryAxisYFieldGroup, "-1");
                    long statFieldID;
                    if (long.TryParse(groupPeriodFieldID, out statFieldID))
                    {
                        viewItem.TrackedFieldIDs.Add(statFieldID.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Only appends columns and never removes any. Each call is guarded against duplicates, so
        /// calling it for both axes of one statistic is safe to repeat. Column IDs from document
        /// fields are compared by FieldID; system columns carry FieldID -1 and are compared by
        /// Name.
        /// </summary>
        private void addViewColumnsIfNeededInStatistic(string field, ref ViewItem viewItem)
        {
            Log.Debug("Entering addViewColumnsIfNeededInStatistic parameters are: field: " + field + ", viewID: " + viewItem.ViewID);

            // These are aggregate outputs computed by the statistic itself, not stored fields, so
            // they need no column.
            List<string> numericFields = new List<string>() {
                "Percentage",
                "Count",
                "CountAndPercentage",
                "PercentageAndCount"
            };
            long docFieldID = -1;
            if (numericFields.Contains(field))
            {
                Log.Debug("Exiting addViewColumnsIfNeededInStatistic - field is Numeric, field: " + field);
                return;
            }
            else if (long.TryParse(field, out docFieldID))
            {
                // Columns with FieldID -1 are system columns identified by name, so they are left
                // out of the numeric ID comparison.
                IEnumerable<long> columnsFieldIDs = viewItem.Columns.Where(x => x.FieldID != -1).Select(x => x.FieldID);
                if (!columnsFieldIDs.Contains(docFieldID))
                {
                    viewItem.Columns.Add(new ColumnItem(docFieldID, "", 5, 0));
                    Log.Debug("The field '" + field + "' was added to the view's columns");
                }
                else
                {
                    Log.Debug("The field '" + field + "' already exists in the view's columns");
                }
            }
            else
            {
                // Because this is a deferred LINQ query over viewItem.Columns, each Contains call
                // enumerates the list again and sees columns added earlier in this same call.
                IEnumerable<string> columnsNames = viewItem.Columns.Where(x => x.FieldID == -1).Select(x => x.Name);
                switch (field)
                {
                    // A "User" statistic needs two columns: "User" and "TO". Each is checked and
                    // added on its own, so a view that already has one still gets the other.
                    case "User":
                        if (!columnsNames.Contains("User"))
                        {
                            viewItem.Columns.Add(new ColumnItem(-1, "User", (int)DocsFieldType.SingleUser, 0));
                            Log.Debug("The field 'User' was added to the view's columns");
                        }
                        else
                        {
                            Log.Debug("The field 'User' already exists in the view's columns");
                        }
                        if (!columnsNames.Contains("TO"))
                        {
                            viewItem.Columns.Add(new ColumnItem(-1, "TO", (int)DocsFieldType.SingleUser, 0));
                            Log.Debug("The field 'TO' was added to the view's columns");
                        }
                        else
                        {
                            Log.Debug("The field 'TO' already exists in the view's columns");
                        }
                        break;
                    case "TemplateName":
                        if (!columnsNames.Contains(field))
                        {
                            viewItem.Columns.Add(new ColumnItem(-1, "TemplateName", (int)DocsFieldType.MultipleUsers, 0));
                            Log.Debug("The field '" + field + "' was added to the view's columns");
                        }
                        else
                        {
                            Log.Debug("The field '" + field + "' already exists in the view's columns");
                        }
                        break;
                    // The statistic field "Delegate" is stored under the column name
                    // "CreatedByDelegate". The duplicate check therefore tests the column name,
                    // not the field name.
                    case "Delegate":
                        if (!columnsNames.Contains("CreatedByDelegate"))
                        {
                            viewItem.Columns.Add(new ColumnItem(-1, "CreatedByDelegate", (int)DocsFieldType.SingleUser, 0));
                            Log.Debug("The field '" + field + "' was added to the view's columns");
                        }
                        else
                        {
                            Log.Debug("The field '" + field + "' already exists in the view's columns");
                        }
                        break;
                    case "Priority":
                        if (!columnsNames.Contains("Priority"))
                        {
                            viewItem.Columns.Add(new ColumnItem(-1, "Priority", (int)DocsFieldType.MultipleUsers, 0));
                            Log.Debug("The field '" + field + "' was added to the view's columns");
                        }
                        else
                        {
                            Log.Debug("The field '" + field + "' already exists in the view's columns");
                        }
                        break;
                    // Any other name, "Timeline" for example, needs no extra column.
                    default:
                        Log.Debug("No need to add the field '" + field + "' to the view's columns");
                        break;
                }
            }
            Log.Debug("Exiting addViewColumnsIfNeededInStatistic");
        }
        #endregion

        #region ** Statistic Groups **

        /// <summary>
        /// Limits the rights to statistics visible to delegateID. refresh is passed to
        /// GetStatistics. The statistic IDs are sent to the stored procedure as one comma-joined
        /// string, so IDs 3, 7 and 12 become "3,7,12", and no statistics give an empty string.
        /// </summary>
        public List<StatisticRight> GetStatisticRights(long delegateID, bool refresh)
        {
            Log.Debug("Entering GetStatisticRights parameters are: delegateID " + delegateID);
            List<StatisticRight> statisticRights = new List<StatisticRight>();
            List<Statistic> statistics = this.GetStatistics(delegateID, refresh);
            string statisticIDsJoined = string.Join(",", statistics.Select(statistic => statistic.StatisticID).ToArray());
            Sql sql = StoredProcedures.SelraNia.DASHGetStatisticRights(statisticIDsJoined);
            Database db = WebModal.Modal.GetDB(false);
            statisticRights = db.Fetch<StatisticRight>(sql);
            Log.Debug("Exiting GetStatisticRights");
            return statisticRights;
        }

        /// <summary>
        /// Replaces every stored right of a single statistic, whose ID is taken from the first
        /// item. All items are therefore expected to belong to that statistic. A null or empty list
        /// changes nothing and just returns the current rights. The statistic and its view must
        /// exist, because the code reads statistic[0] and view[0].
        /// </summary>
        public List<StatisticRight> SaveStatisticRights(long delegateID, List<StatisticRight> statisticRights)
        {
            Log.Debug("Entering SaveStatisticRights parameters are: delegateID " + delegateID);
            long statisticID = -1;
            if (statisticRights != null && statisticRights.Count > 0)
            {
                Database db = WebModal.Modal.GetDB(false);
                statisticID = statisticRights[0].StatisticID;
                // The existing rows are loaded before the delete below, so their values stay in
                // memory and can be reused for members who already had a right.
                List<ABStatisticRight> dbStatisticRights = db.FetchWhere<ABStatisticRight>(vr => vr.StatisticID == statisticID);
                // The delete runs before any insert. Members missing from the incoming list, or
                // filtered out in the loop, lose their right.
                db.DeleteWhere<ABStatisticRight>("StatisticID = @StatisticID", new { StatisticID = statisticID });
                var statistic = db.FetchWhere<ABStatistic>(s => s.StatisticID == statisticID).ToList();
                long viewID = statistic[0].ViewID;
                List<ABViewRight> viewRights = db.FetchWhere<ABViewRight>(vr => vr.ViewID == viewID);
                List<ABView> view = db.FetchWhere<ABView>(v => v.ViewID == viewID).ToList();
                foreach (StatisticRight statisticRight in statisticRights)
                {
                    var viewRight = viewRights.Where(vr => vr.PrincipalID == statisticRight.MemberID).ToList();
                    // A member gets a statistic right only if they hold a right on the statistic's
                    // view, or the view is marked public.
                    if (viewRight.Count <= 0 && view[0].IsPublic != true)
                        continue;
                    ABStatisticRight dbStatisticRight = null;
                    bool found = false;
                    if (dbStatisticRights.Count > 0)
                    {
                        var dbStatisticRightList = dbStatisticRights.Where(vr => vr.PrincipalID == statisticRight.MemberID).ToList();
                        if (dbStatisticRightList.Count > 0)
                        {
                            // A reused row keeps its StatisticID from the database and takes only
                            // the new AccessRight. It is inserted again because its old row was
                            // deleted above.
                            dbStatisticRight = dbStatisticRightList[0];
                            dbStatisticRight.AccessRight = statisticRight.AccessRight;
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        dbStatisticRight = new ABStatisticRight()
                        {
                            StatisticID = statisticRight.StatisticID,
                            PrincipalID = statisticRight.MemberID,
                            AccessRight = statisticRight.AccessRight
                        };
                    }
                    // New rows take StatisticID from the incoming item, so an item with an ID of 0
                    // or less is never inserted.
                    if (dbStatisticRight.StatisticID > 0)
                    {
                        db.Insert(dbStatisticRight);
                    }
                }
            }
            Log.Debug("Exiting SaveStatisticRights");

            // Reads again with refresh set to true, so the result reflects what was just written.
            return this.GetStatisticRights(delegateID, true);
        }

        #endregion

        #region ** Get Docs By Key Fields **

        /// <summary>
        /// If the permission check fails, no query runs and the container is returned without
        /// loading any items. Otherwise the stored procedure returns three result sets: documents,
        /// key field definitions, and field values. The values are then folded into each document's
        /// CustomFields.
        /// </summary>
        public KeyFieldsContainer GetDocsByKeyField(long delegateID, long templateID, long docID, long fieldID, string fieldValue, DateRange dateRange, long groupID)
        {
            Log.Debug("Entering GetDocsByKeyField parameters are: delegateID: " + delegateID + ", templateID: " + templateID + ", docID: " + docID + ", fieldID: " + fieldID + ", fieldValue: " + fieldValue);
            KeyFieldsContainer keyFieldsContainer = new KeyFieldsContainer();
            // check permissions - delegateID can either be an employee, a manager, or it's not in the organization tree (for administrators)
            if (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID))
            {
                // The dates must be recalculated before StartDate and EndDate are read for logging
                // and for the query.
                dateRange.RecalcDates();
                Log.Debug("Getting Docs With " + dateRange.DateField + " Value Between " + dateRange.StartDate + " To " + dateRange.EndDate);
                Sql sql = StoredProcedures.SelraNia.GetDocsByKeyField(delegateID, docID, templateID, fieldID, fieldValue, dateRange.StartDate, dateRange.EndDate, dateRange.DateField, true, groupID);
                Database db = WebModal.Modal.GetDB(false);

                var results = db.FetchMultiple<KeyFieldItem, KeyField, KeyFieldValue>(sql);
                // Indexes documents by DocID so values can be attached quickly. ToDictionary
                // throws if the first result set repeats a DocID.
                var items = results.Item1.ToDictionary(x => x.DocID, x => x);

                foreach (KeyFieldValue val in results.Item3)
                {
                    if (val.DataType == (int)DocsFieldType.DateAndTime && val.Value != null)
                    {
                        // Turns a space-separated date-time into ISO 8601 form with a 'T'
                        // separator. Every space in the value is replaced.
                        val.Value = val.Value.Replace(" ", "T");
                    }
                    if (items.ContainsKey(val.DocID))
                    {
                        // Only the first value for each field of a document is kept. Values for
                        // documents missing from the first result set are dropped.
                        if (!items[val.DocID].CustomFields.ContainsKey(val.FieldID.ToString()))
                        {
                            items[val.DocID].CustomFields.Add(val.FieldID.ToString(), val.Value);
                        }
                    }
                }

                keyFieldsContainer.Items = results.Item1;
                keyFieldsContainer.KeyFields = results.Item2;
            }
            // The comma-joined ID list is built only for the exit log line.
            string docIds = string.Empty;
            string docIdsDelimiter = string.Empty;
            keyFieldsContainer.Items.ForEach(item =>
            {
                docIds += docIdsDelimiter + item.DocID;
                docIdsDelimiter = ",";
            });
            Log.Debug("Exiting GetDocsByKeyField, docIds found: " + docIds);
            return keyFieldsContainer;
        }
        #endregion

        #region ** Labels **

        /// <summary>
        /// The language comes from the current thread's UI culture as a two-letter code, such as
        /// "he" or "en". The result maps LabelKey to Value, so duplicate keys within one language
        /// make ToDictionary throw.
        /// </summary>
        public Dictionary<string, string> GetLabels()
        {
            string langKey = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            string sql = @"
	SELECT *
	FROM ABDashboardLabels DL
	WHERE DL.LangKey = @Lang 
	";
            Database db = GetDB();
            List<DashboardLabel> items = db.Fetch<DashboardLabel>(sql, new { Lang = langKey });
            return items.ToDictionary(i => i.LabelKey, i => i.Value);

        }

        /// <summary>
        /// Each label is written with db.Save. NPoco's Save inserts or updates depending on the
        /// primary key.
        /// </summary>
        public Dictionary<string, string> SaveLabels(List<DashboardLabel> labels)
        {
            Database db = GetDB();
            labels.ForEach(i =>
            {
                db.Save(i);
                // The Team rename applies only to the label whose language matches the language of
                // principal 1. For example, with "he-IL", a "he" label renames the field and an
                // "en" label does not.
                if (i.LabelKey == "Team") // When saving Team change the field name of the GroupFieldID field
                {
                    PrincipalItem architect = GetPrincipal(1, false, false);
                    if ((architect.Lang == "en-US" && i.LangKey == "en") || (architect.Lang == "he-IL" && i.LangKey == "he"))
                    {
                        // Renames the field set by the GroupFieldID setting, so its display name
                        // follows the Team label.
                        string sql = @"UPDATE [dbo].[ABFields] 
SET Name = @0
WHERE FieldID IN (SELECT SettingValue FROM ABSettings WHERE SettingKey = 'GroupFieldID')";
                        db.Execute(sql, i.Value);
                    }
                }
            });
            // Returns labels for the caller's current UI language, which may differ from the
            // languages just saved.
            return GetLabels();
        }
        #endregion

        #region ** Monitor User Status **

        // Get the user's online or offline status
        public int GetMonitorStatus(long principalID)
        {
            // Offline is returned when the principal has no monitor row, when its status is null,
            // or when the read throws. Errors are logged and not passed on.
            Log.DebugFormat("Entering GetMonitorStatus, principalID: {0}", principalID);
            int retStatus = (int)MonitorStatusEnum.Offline;
            try
            {
                Database db = GetDB();
                ABPrincipalMonitor resItem = db.SingleOrDefaultById<ABPrincipalMonitor>(principalID);
                if (resItem != null)
                {
                    if (resItem.CurrentStatus != null)
                    {
                        retStatus = (int)resItem.CurrentStatus;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in GetMonitorStatus for principalID: " + principalID, ex);
            }
            Log.DebugFormat("Exiting GetMonitorStatus, principalID: {0}, status: {1}", principalID, (MonitorStatusEnum)retStatus);
            return retStatus;
        }

        // Set the user as online or offline 
        public int SetMonitorStatus(long principalID, int status)
        {
            // Returns the status read back after the update, not the requested one. If the stored
            // procedure fails, the caller gets whatever status is still stored.
            Log.DebugFormat("Entering SetMonitorStatus, principalID: {0}, status: {1}", principalID, (MonitorStatusEnum)status);
            try
            {
                Database db = GetDB();
                Sql sql = StoredProcedures.SelraNia.SetPrincipalMonitorStatus(principalID, status);
                db.Execute(sql);
            }
            catch (Exception ex)
            {
                Log.Error("Error in SetMonitorStatus for principalID: " + principalID + " with status: " + (MonitorStatusEnum)status, ex);
                status = (int)MonitorStatusEnum.Offline;
            }
            status = GetMonitorStatus(principalID);

            Log.DebugFormat("Exiting SetMonitorStatus, principalID: {0}, status: {1}", principalID, (MonitorStatusEnum)status);
            return status;
        }

        // Set the user as offline 
        public void ResetSetMonitorStatus()
        {
            Log.Debug("Entering ResetSetMonitorStatus");
            try
            {
                Database db = GetDB();
                // Passes -1 as the principal ID together with Offline. What that covers is up to
                // the stored procedure. Errors are logged and not passed on.
                Sql sql = StoredProcedures.SelraNia.SetPrincipalMonitorStatus(-1, (int)MonitorStatusEnum.Offline);
                db.Execute(sql);
            }
            catch (Exception ex)
            {
                Log.Error("Error in ResetSetMonitorStatus", ex);
            }
            Log.DebugFormat("Exiting ResetSetMonitorStatus");
        }

        /// <summary>
        /// Does nothing unless the MonitorUserActivity server setting is on (it defaults to off).
        /// Principal 1 and lower IDs are exempt. A monitored principal with no row, a null status,
        /// or a failed read counts as Offline and is rejected with UserNotOnline.
        /// </summary>
        public void ValidatePrincipalStatus()
        {
            Log.DebugFormat("Entering ValidatePrincipalStatus");
            if (SettingsModal.Modal.GetServerSettings("MonitorUserActivity", false))
            {
                var principal = BusinessLogic.PrincipalInfo.GetPrincipal(false, false);
                if (principal != null && IsMonitoredPrincipal(principal.PrincipalID) && principal.PrincipalID > 1)
                {
                    MonitorStatusEnum principalStatus = (MonitorStatusEnum)GetMonitorStatus(principal.PrincipalID);
                    if (principalStatus != MonitorStatusEnum.Online)
                    {
                        throw new LogicException(Server.Common.Resources.Strings.NotOnline, ServerErrorCodes.UserNotOnline);
                    }
                }
            }
            Log.Debug("Exiting ValidatePrincipalStatus");
        }

        //Save the monitored principals
        public List<IDNameItem> SaveMonitoredPrincipals(List<IDNameItem> users)
        {
            // Applies only the difference between the requested list and the current one. Removals
            // run before inserts, and an empty difference makes no database call. New principals
            // start Offline, with a start time in local server time.
            Log.DebugFormat("Entering SaveMonitoredPrincipals, users: [{0}]", string.Join(",", users.Select(x => x.ID)));
            List<long> idsToAdd;
            HashSet<long> idsToRemove;
            GetIDsToAddAndRemoveToMonitoredPrincipals(users, out idsToAdd, out idsToRemove);
            if (idsToAdd.Count > 0 || idsToRemove.Count > 0)
            {
                Database db = GetDB();
                if (idsToRemove.Count > 0)
                {
                    db.DeleteMany<ABPrincipalMonitor>().Where(x => idsToRemove.Contains(x.PrincipalID)).Execute();
                }
                if (idsToAdd.Count > 0)
                {
                    List<ABPrincipalMonitor> bulk = new List<ABPrincipalMonitor>();
                    idsToAdd.ForEach(x =>
                    {
                        bulk.Add(new ABPrincipalMonitor()
                        {
                            PrincipalID = x,
                            CurrentStatus = (int)MonitorStatusEnum.Offline,
                            CurrentStartTime = DateTime.Now
                        });
                    });
                    db.InsertBulk<ABPrincipalMonitor>(bulk);
                }
            }
            Log.Debug("Exiting SaveMonitoredPrincipals");
            return GetMonitoredPrincipals(true);
        }

        /// <summary>
        /// Works out the difference between the requested users and the current monitored set. For
        /// example, current {2, 5} and requested {5, 9} give add [9] and remove {2}.
        /// </summary>
        private void GetIDsToAddAndRemoveToMonitoredPrincipals(List<IDNameItem> users, out List<long> idsToAdd, out HashSet<long> idsToRemove)
        {
            Log.DebugFormat("Entering GetIDsToAddAndRemoveToMonitoredPrincipals, users: [{0}]", string.Join(",", users.Select(x => x.ID)));
            idsToAdd = new List<long>();
            idsToRemove = new HashSet<long>();

            //Create a HashSet of users
            HashSet<long> usersSet = new HashSet<long>();
            users.ForEach(x => { if (!usersSet.Contains(x.ID)) { usersSet.Add(x.ID); } });

            List<IDNameItem> currentItems = GetMonitoredPrincipals(false);
            // This cached set is read right after GetMonitoredPrincipals(false) and is used only
            // for the add check. The remove check uses the list that call returned.
            HashSet<long> currentItemsSet = EntityBaseCache<HashSet<long>>.GetItem("MonitoredPrincipalsSet");
            foreach (var user in users)
            {
                if (!currentItemsSet.Contains(user.ID))
                {
                    idsToAdd.Add(user.ID);
                }
            }
            foreach (var item in currentItems)
            {
                if (!usersSet.Contains(item.ID))
                {
                    idsToRemove.Add(item.ID);
                }
            }
            Log.DebugFormat("Entering GetIDsToAddAndRemoveToMonitoredPrincipals, idsToAdd: [{0}], idsToRemove: [{1}]", string.Join(",", idsToAdd), string.Join(",", idsToRemove));
        }
        #endregion

        #endregion
    }
}
