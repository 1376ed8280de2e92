using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Diagnostics;

using SelraNia.Common;
using SelraNia.Common.AccessControl;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.ReportService;
using SelraNia.Common.Types;

using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;

using SelraNia.Shared.Resources;

using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using System.Data.SqlClient;
using Messages = SelraNia.Shared.Resources.Messages;


namespace SelraNia.Server.Logic
{
    /// <summary>
    /// This class provides all the server-side functionality needed to create, delete and change attributes
    /// of a report. It also can be used to load all needed information for a view-type report.
    /// </summary>
	public class ReportLogic : StandAloneLogic
	{

        public static String ExecuteReport(ReportDataSet reportDS)
        {
            return "";
        }

        public static String ExecuteReport(Int64 reportID)
        {
            Report report = GetValidReport(reportID);

            if (!report.CanRun)
            {
                throw new LogicException(string.Format("Account {0} has no right on report {1} ({2})", CommonSessionInfo.GetThreadSession().AccountID, report.EntityID, report.ReportName), ServerErrorCodes.LackOfRights);
            }

            ReportDataSet reportDS = (ReportDataSet)report.Data;

            return "";
        }


        /// <summary>
        /// This method retrieves the ids of all entities needed for a certain report
        /// by executing the search criterias of that report. The execution is done under the rights of the user calling the method.
        /// </summary>
        /// <param name="accountID">The account id of the requesting user.</param>
        /// <param name="reportID">The id of the report to be created.</param>
        /// <returns></returns>
        public static EntityIDDataSet GetEntityIDs(Int64 accountID, Int64 reportID)
        {
            Report report = ReportCache.GetReport(reportID);

            CSearchDataSet search = new CSearchDataSet();


            // Criterias must pass through FixLegacyCriterias before ReadXml so CrossData holds 0
            // or 1. CheckOrganizationReport compares it with 1.
            string criterias = FixLegacyCriterias(report.Criterias);

            using (TextReader reader = new StringReader(criterias))
            {
                search.ReadXml(reader);
                reader.Close();
            }

            search.FeatureCode = FeatureCode.Report;
            search.FeatureDetails = reportID;

            SearchLogic sl = new SearchLogic();

            // The SQL built by the live search comes back through this out parameter. It is reused
            // so the archive search applies the same criteria.
            String sql;

            // get items
            EntityIDDataSet ids1 = sl.PerformSearch(accountID, search, out sql);

            //get archive items
            EntityIDDataSet ids2 = sl.PerformSearchArchive(search, sql);

            //union both result sets
            ids1.Merge(ids2);

            // The live and archive results are merged into ids1, which is returned. ids2 is not
            // used afterwards.
            return ids1;
        }

        /// <summary>
        /// This method fills the entire cell data of all rows and columns of a report.
        /// </summary>
        /// <returns>A 2-dimensional array of data, first dimension are the rows, second dimension are the columns.</returns>
        public static ReportCell[][] GetReportData(Int64 accountID, Int64 reportID, Int64[] entityIDs, Boolean includeHeaderCells)
        {
            if (entityIDs == null)
            {
                throw new ArgumentNullException("entityIDs");
            }

            // Load the report.
            Report report = ReportCache.GetReport(reportID);
            if (report == null)
            {
                throw new ArgumentException("Report with ID " + reportID + " could not be found.", "reportID");
            }


            // Get the specification fo the report.
            SelraNia.Common.ClientDataSets.ReportDataSet specification = DataUtil.GetClientReportDataSet(Entity.CreateList(report))[0];
            // Determine the principal for the action columns etc.
            Principal principal = PrincipalCache.GetPrincipal(accountID);

            // Create a report instance.
            IReport report2 = ReportBuilder.GetInstance(LayoutType.Grid, accountID, principal.PrincipalName, ReportOptions.None);


            report2.IncludeHeaderCells = includeHeaderCells;

            // Make sure the entities are in the correct order.
            List<Doc> entities = DocCache.GetDocs(entityIDs);
            // Entities are ordered by ascending EntityID, not by the order of entityIDs, so report
            // rows follow ID order.
            entities.Sort(delegate(Doc x, Doc y) { return x.EntityID.CompareTo(y.EntityID); });
            Doc[] entities2 = entities.ToArray();


            // Generate the report.
            try
            {
                report2.Generate(specification, entities2);
            }
            catch (Exception ex)
            {
                // The failure is logged with its stack. Callers receive only the message, wrapped
                // as UncaughtException.
                Log.ServerLog.Error("Error while generating the report.", ex);
                throw new LogicException(ex.Message, ServerErrorCodes.UncaughtException);
            }

            // Return the cells of the report.
            return report2.Cells;
        }

        /// <summary>
        /// This method fills a template excel file with the given data and returns the filled file.
        /// </summary>
        /// <param name="accountID">The account id of the reporting user.</param>
        /// <param name="reportID">The id of the report for with the data is applicable.</param>
        /// <param name="entityIDs">The ids of the cntities to be exported.</param>
        /// <param name="oldFileBASE64">The excel template file to be filled, stripped of the field markers, BASE64-encoded.</param>
        /// <returns>CBase64 encoded string representing the filled excel sheet.</returns>	
        public static String GetExcelReport(Int64 accountID, Int64 reportID, Int64[] entityIDs, String oldFileBASE64, ExportFormat format = ExportFormat.Excel2007 )
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            // When the current principal's ID is -10 and an account is given, the principal is
            // loaded for that account and stored in the cookie. Its PrincipalID then becomes
            // userID below.
            if (((PrincipalBase)principal).PrincipalID == -10 && accountID > 0)
            {
                principal = DashboardModal.Modal.GetPrincipal(accountID, false);
                PrincipalInfo.SavePrincipalToCookie(new Shared.Web.Common.Entities.User(), principal);
            }
            Log.ServerLog.Debug("GetExcelReport - got principal " + ((PrincipalBase)principal).PrincipalName);
            
            // writeReportID is true here, so the generators receive -reportID. For reportID 42
            // they get -42, and the other overload's default passes 0.
            return GetExcelReport(((PrincipalBase)principal).PrincipalID, accountID, reportID, entityIDs, oldFileBASE64, format, true);
        }

        /// <summary>
        /// This method fills a template excel file with the given data and returns the filled file.
        /// </summary>
        /// <param name="userID">The principal(user) id of the reporting user.</param>
        /// <param name="accountID">The account id of the reporting user.</param>
        /// <param name="reportID">The id of the report for with the data is applicable.</param>
        /// <param name="entityIDs">The ids of the cntities to be exported.</param>
        /// <param name="oldFileBASE64">The excel template file to be filled, stripped of the field markers, BASE64-encoded.</param>
        /// <returns>CBase64 encoded string representing the filled excel sheet.</returns>	
        public static String GetExcelReport(Int64 userID, Int64 accountID, Int64 reportID, Int64[] entityIDs, String oldFileBASE64, ExportFormat format = ExportFormat.Excel2007, bool writeReportID=false )
        {
            Log.ServerLog.Debug(string.Format("Entering GetExcelReport parameters are: accountID: {0}, reportID: {1}, entityIDs: {2}, oldFileBASE64: {3}", accountID, reportID, String.Join(", ", entityIDs), oldFileBASE64));

            if (entityIDs == null)
            {
                throw new ArgumentNullException("entityIDs");
            }

            // Load the report.
            Report report = ReportCache.GetReport(reportID);
            if (report == null)
            {
                throw new ArgumentException("Report with ID " + reportID + " could not be found.", "reportID");
            }
            List<ColumnItem> reportColumns = DataUtil.GetReportColumns(reportID);
            Log.ServerLog.Debug("GetExcelReport - got Report columns " + reportColumns.Count);

            // These map report column names to the item field names used by GridLogic. Both "To"
            // and "Participants" become "TO", and names not listed are kept.
            var columnsNamesDic = new Dictionary<string, string>
            {
                { "CreationDate", "CreatedOn" },
                { "Modified", "ModifiedOn" },
                { "To", "TO" },
                { "Participants", "TO" },
                { "Distribution", "CC" },
                { "Type", "TemplateName" },
                { "Attachments", "AttachCount" }
            };

            reportColumns.ForEach(i =>
            {
                if (columnsNamesDic.ContainsKey(i.Name))
                {
                    i.Name = columnsNamesDic[i.Name];
                }
            });

            ReportDesign design = new ReportDesign();
            // The Count of the first ReportActivities field row caps updates in the design.
            // Without such a row the design default stays.
            if (reportColumns.FindLastIndex(i => i.Name == "Activities") >= 0)
            {
                string filter = string.Format("FieldName = 'ReportActivities'");

                SelraNia.Common.ClientDataSets.ReportDataSet.ReportFieldsRow[] selectedRows = (SelraNia.Common.ClientDataSets.ReportDataSet.ReportFieldsRow[])report.FieldsData.ReportFields.Select(filter);
                if (selectedRows.Length > 0)
                {
                    design.LimitUpdates = selectedRows[0].Count;
                }
            }
            // The Count of the first ReportUserActivities field row caps comments in the same way.
            if (reportColumns.FindLastIndex(i => i.Name == "UserActivities") >= 0)
            {
                string filter = string.Format("FieldName = 'ReportUserActivities'");

                SelraNia.Common.ClientDataSets.ReportDataSet.ReportFieldsRow[] selectedRows = (SelraNia.Common.ClientDataSets.ReportDataSet.ReportFieldsRow[])report.FieldsData.ReportFields.Select(filter);
                if (selectedRows.Length > 0)
                {
                    design.LimitComments = selectedRows[0].Count;
                }
            }

            PrincipalItem principal = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.GetPrincipal(userID, false);
            List<long> entityIDs1 = entityIDs.ToList();
            List<Item> items1 = GridLogic.Modal.GetItemsWithFields(entityIDs1, accountID, accountID, reportColumns, "");
            Log.ServerLog.Debug("GetExcelReport - got items " + items1.Count);
            TemplatesFields templates = TemplateModal.Modal.GetTemplates(accountID, true);
            Log.ServerLog.Debug(string.Format("GetExcelReport - got {0} templates and {1} fields", templates != null && templates.Templates != null? templates.Templates.Count : 0, templates != null && templates.Fields != null ? templates.Fields.Count : 0));
            GridLogic.Modal.AddSubItemsAndActivities(principal, accountID, items1, entityIDs, templates, reportColumns);

            if (GridLogic.Modal.NeedToGetItemActivitiesForView(reportColumns, ColumnEnum.HasUpdates))
            {
                // Only the first parent of each item supplies the related ID whose activities are
                // added.
                var relativeIds = items1.Where(item => item.ParentItems != null && item.ParentItems.Count > 0).Select (item => item.ParentItems[0].DocID).ToArray();
                GridLogic.Modal.AddParentItemActivities(principal, accountID, items1, relativeIds, templates);
            }

            // IDs requested but not returned from the live database are looked up in the archive.
            // The dictionary serves only as a set of returned DocIDs.
            bool ArchiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
            if (ArchiveEnabled)
            {
                var dic = new Dictionary<long, long>();

                items1.ForEach(i => { dic[i.DocID] = i.DocID; });

                List<long> archiveIDs = new List<long>();

                entityIDs1.ForEach(i => 
                {
                    if (!dic.ContainsKey(i))
                    {
                        archiveIDs.Add(i);
                    }
                });

                if (archiveIDs.Count > 0)
                {
                    var archive = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
                    if (!string.IsNullOrWhiteSpace(archive))
                    {
                        // A dot is appended so the name acts as a database prefix, for example
                        // "Arch" becomes "Arch.". A blank setting gets no dot.
                        archive += ".";
                    }
                    List<Item> items2 = GridLogic.Modal.GetItemsWithFields(archiveIDs, accountID, accountID, reportColumns, archive);
                    Log.ServerLog.Debug("GetExcelReport - got itemsArcive " + items2.Count);
                    GridLogic.Modal.AddSubItemsAndActivities(principal, accountID, items2, archiveIDs.ToArray(), templates, reportColumns, archive);
                    if (GridLogic.Modal.NeedToGetItemActivitiesForView(reportColumns, ColumnEnum.HasUpdates))
                    {
                        var relativeIds = items2.Where(item => item.ParentItems != null && item.ParentItems.Count > 0).Select(item => item.ParentItems[0].DocID).ToArray();
                        GridLogic.Modal.AddParentItemActivities(principal, accountID, items2, relativeIds, templates, archive);
                    }
                    // Archive items are appended after live items, so they appear last in the
                    // output.
                    items1.AddRange(items2);
                }
            }
            
            Log.ServerLog.Debug("GetExcelReport - Add Sub Items And Activities finished succesfully");
            bool useDateTime = DashboardModal.Modal.UseDateTime();
            int excelNumberOfNewLines = DashboardModal.Modal.ExcelNumberOfNewLines();
            Log.ServerLog.Debug("GetExcelReport - useDateTime " + useDateTime);
            // Convert.FromBase64String throws FormatException for text that is not valid Base64.
            byte[] fileData = Convert.FromBase64String(oldFileBASE64);
            Log.ServerLog.Debug("GetExcelReport - file read finished succesfully ");
            Log.ServerLog.Debug("GetExcelReport - Creating excel for report " + report.ReportName);
            MemoryStream ms = null;

            // PDF output goes through PDFReportLogic, and every other format through
            // ExcelReportLogic with the format passed on.
            if (format == ExportFormat.PortableDocumentFormat)
            {
                PDFReportLogic logic = new PDFReportLogic(accountID, principal, templates, useDateTime,
                new List<GroupingItem>() { new GroupingItem(false, "NoGrouping") }, "NoSort", -1,
                design, fileData, "", excelNumberOfNewLines);
                ms = logic.CreateReportPDF(reportColumns, report.ReportName, items1, new List<FieldProperties>(), writeReportID ? -reportID : 0);
            }
            else
            {
                ExcelReportLogic logic = new ExcelReportLogic(accountID, principal, templates, useDateTime,
                new List<GroupingItem>() { new GroupingItem(false, "NoGrouping") }, "NoSort", -1,
                design, fileData, "", excelNumberOfNewLines);
                ms = logic.CreateExcel(report.ReportName, reportColumns, new List<FieldProperties>(), items1, null, format, writeReportID ? -reportID : 0);
            }
            String file = Convert.ToBase64String(ms.ToArray());
            return file;
        }

		#region Reports
        /// <summary>
        /// Creates a new report.
        /// </summary>
        /// <param name="reportCDS">A ReportDataSet containing the new report's data.</param>
        /// <param name="addToFavorites">True to add the report to the favorites.</param>
        /// <returns>A ReportDataSet representing the newly created report.</returns>
        public static ReportDataSet CreateReport(ReportDataSet reportCDS, bool addToFavorites)
        {
            CommonSessionInfo sessionInfo = StandAloneLogic.GetValidatedSessionInfo();
            CheckAccess(sessionInfo.AccountID, OperationCode.Folder);

            CheckOrganizationReport(sessionInfo.AccountID, reportCDS);

            // Perform the exit point calls.
            Stopwatch stopWatch = new Stopwatch();
            IList<IExitPointModule<IEntityEvents>> modules = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
            ExitPointContext context = CreateExitPointContext();

            stopWatch.Start();
            foreach (IExitPointModule<IEntityEvents> module in modules)
            {
                IExitPointResult<System.Data.DataSet> res;
                try
                {
                    // reportCDS is passed by ref, so a module may replace the data set. Everything
                    // after the loop uses whatever instance the last module left.
                    res = module.Instance.BeforeReportEvent(context, EntityEvent.ReportCreated, ref reportCDS);
                }
                catch (Exception exiExp)
                {
                    // A module that throws is reported and skipped, and the remaining modules
                    // still run. The stopwatch times all modules together.
                    StandAloneLogic.HadleExitPointError(module, exiExp);
                    continue;
                }
                StandAloneLogic.HandleExitPointResult(module, EntityEvent.ReportCreated, res);
            }
            stopWatch.Stop();
            StandAloneLogic.TraceExitPointTiming(modules, EntityEvent.ReportCreated, stopWatch.ElapsedMilliseconds);

            DataUtil.ResolveUsers(reportCDS, reportCDS.Principals, reportCDS.Principals.PrincipalIDColumn, reportCDS.Principals.EmailColumn, reportCDS.Principals.PrincipalNameColumn);

            List<Int64> adminUsers;
            List<Int64> regularUsers;
            getUsersFromRightsTable(reportCDS, out adminUsers, out regularUsers);

            CreateReportStruct newReport = new CreateReportStruct();
            var newAbReport = reportCDS.ABReports[0];
            newReport.AddToFavorites = addToFavorites;
            newReport.AdminUsers = adminUsers.ToArray();
            newReport.Criterias = newAbReport.Criterias;
            newReport.Name = newAbReport.Name;
            newReport.OwnerID = newAbReport.OwnerID;
            newReport.RegularUsers = regularUsers.ToArray();
            newReport.Layout = (LayoutType)reportCDS.ABReports[0].LayoutType;
            newReport.Fields = getFieldsString(reportCDS);

            // Response and status columns are copied only for clients at or above
            // VersionSupportsExcelResponse. Otherwise they stay unset on the new report.
            if(sessionInfo.ClientVersion >= SelraNia.Common.ReportService.ViewlessReport.VersionSupportsExcelResponse)
            {
                newReport.ResponseColumn = newAbReport.ResponseColumn;
                newReport.StatusColumn = newAbReport.StatusColumn;
            }

            // make the new report
            Int64 id;
            try
            {
                id = ReportCommands.CreateReport(sessionInfo.AccountID, sessionInfo.UserID, newReport);
            }
            catch (SqlException e)
            {
                // The database raises error 50001 on a duplicate name. It is mapped to
                // InvalidField with the name in the message, and every other SqlException is
                // rethrown unchanged.
                if (e.Number == 50001)
                {
                    throw new LogicException(String.Format(Messages.Errors.ErrorReportDuplicateName, newReport.Name), ServerErrorCodes.InvalidField);
                }
                throw;
            }


            List<Report> report = ReportCache.GetReports(new Int64[] { id });
            SelraNia.Common.ClientDataSets.ReportDataSet[] newReportCDS = DataUtil.GetClientReportDataSet(report);

            // Escaped angle brackets are turned back into < and > in the usage note. The note is
            // null when the new report could not be read from the cache.
            FeatureLogic.Instance.LogFeatureUsage(FeatureCode.ReportAdded, id, report.Count > 0 ? String.Format("Fields: {0}, Search: {1}", report[0].Fields.Replace("&lt;", "<").Replace("&gt;", ">"), report[0].Criterias.Replace("&lt;", "<").Replace("&gt;", ">")) : null);

            return newReportCDS[0];
        }


        /// <summary>
        /// The ReportFields table is serialized to an XML string. That string is what gets stored
        /// as the report's Fields.
        /// </summary>
        private static string getFieldsString(ReportDataSet reportCDS)
        {
            StringWriter sw = new StringWriter();
            reportCDS.ReportFields.WriteXml(sw);
            sw.Flush();
            return sw.ToString();
        }

        /// <summary>
        /// This method updates reports according to the given array of report datasets.
        /// </summary>
        /// <param name="accountID">The requesting user's account id.</param>
        /// <param name="reportDataSets">An array of report datasets for each report to be updated.</param>
        /// <returns>An array containing the updated report datasets.</returns>
        public static ReportDataSet[] UpdateReports(Int64 accountID, ReportDataSet[] reportDataSets)
        {
            CheckAccess(accountID, OperationCode.Folder);

            List<ReportDataSet> report = new List<ReportDataSet>();

            // Perform the exit point calls.
            Stopwatch stopWatch = new Stopwatch();
            IList<IExitPointModule<IEntityEvents>> modules = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
            ExitPointContext context = CreateExitPointContext();

            stopWatch.Start();
            for (int i = 0; i < reportDataSets.Length; ++i)
            {
                foreach (IExitPointModule<IEntityEvents> module in modules)
                {
                    IExitPointResult<System.Data.DataSet> res;
                    try
                    {
                        // The array element is passed by ref, so a module can swap the data set
                        // stored in reportDataSets[i]. The loop below reads the swapped instances.
                        res = module.Instance.BeforeReportEvent(context, EntityEvent.ReportUpdated, ref reportDataSets[i]);
                    }
                    catch (Exception exiExp)
                    {
                        StandAloneLogic.HadleExitPointError(module, exiExp);
                        continue;
                    }
                    StandAloneLogic.HandleExitPointResult(module, EntityEvent.ReportUpdated, res);
                }
            }
            stopWatch.Stop();
            StandAloneLogic.TraceExitPointTiming(modules, EntityEvent.ReportUpdated, stopWatch.ElapsedMilliseconds);

            List<Report> availableRep = ReportCache.GetReports(GetAvailableReports(accountID, null));

            foreach (ReportDataSet reportDS in reportDataSets)
            {
                // Field values of a Deleted DataRow cannot be read. RejectChanges restores the row
                // so its ReportID, Name and Criterias stay readable below. isDeleted keeps the
                // original intent.
                bool isDeleted = reportDS.ABReports[0].RowState == DataRowState.Deleted;
                if (isDeleted)
                {
                    reportDS.ABReports[0].RejectChanges();
                }
                CheckOrganizationReport(accountID, reportDS);
                
                // A negative ReportID marks a report not yet stored. Its name is checked against
                // the reports this account can see before it is created.
                if (reportDS.ABReports[0].ReportID < 0)
                {
                    if (availableRep.Select(r => r.ReportName).Contains(reportDS.ABReports[0].Name))
                    {
                        throw new LogicException(String.Format(Messages.Errors.ErrorReportDuplicateName, reportDS.ABReports[0].Name), ServerErrorCodes.InvalidField);
                    }

                    report.Add(CreateReport(reportDS, true));
                }
                else
                {
                    Report cached = ReportCache.GetReport(reportDS.ABReports[0].ReportID);
                    // The timestamp is checked before every branch, so a stale data set is
                    // rejected even when the request is a delete.
                    ValidateTimestampForUpdate(cached, reportDS.ABReports[0].TStamp);

                    if (reportDS.ABReports[0].RowState == DataRowState.Added)
                    {
                        report.Add(CreateReport(reportDS, true));
                    }
                    else if (isDeleted)
                    {
                        DeleteReports(new long[] { reportDS.ABReports[0].ReportID });
                    }
                    else
                    {
                        if (!cached.CanEdit)
                        {
                            throw new Exception("User has insufficient rights to update report with ID " + reportDS.ABReports[0].ReportID);
                        }
                        updateReportDetails(reportDS);
                        updateReportUsers(accountID, reportDS);

                        SelraNia.Common.ClientDataSets.ReportDataSet[] locRep = DataUtil.GetClientReportDataSet(ReportCache.GetReports(new long[] { reportDS.ABReports[0].ReportID }, true));
                        SelraNia.Common.ClientDataSets.ReportDataSet res = locRep[0];

                        report.Add(res);
                    }
                }

            }
            return report.ToArray();
        }


        /// <summary>
        /// Sets the rights on a report.
        /// </summary>
        /// <param name="reportID">The report's ID.</param>
        /// <param name="regularUsers">The list of IDs of users that should get regular rights.</param>
        /// <param name="adminUsers">The list of IDs of users that should get administrator rights.</param>
        /// <returns></returns>
        public static ReportDataSet SetReportRights(Int64 accountID, Int64 reportID, Int64[] regularUsers, Int64[] adminUsers)
        {
            ReportCommands.SetReportRights(reportID, regularUsers, adminUsers);

            ReportDataSet[] cachedReport = DataUtil.GetClientReportDataSet(ReportCache.GetReports(new long[] { reportID }, true));
            ReportDataSet res = cachedReport[0];

            return res;
        }


        /// <summary>
        /// Deletes one or more reports.
        /// </summary>
        /// <param name="reportIDs">The IDs of the reports to delete.</param>
        public static void DeleteReports(long[] reportIDs)
        {
            // Rights are checked for every ID before anything is deleted, so one report lacking
            // CanEdit aborts the whole batch with nothing removed.
            foreach (Int64 reportID in reportIDs)
            {
                Report report = ReportCache.GetReport(reportID);
                if (!report.CanEdit)
                {
                    throw new Exception("User has insufficient rights to delete report with ID " + reportID);
                }
            }

            ReportCommands.DeleteReports(reportIDs);
        }


        /// <summary>
        /// Adds a list of reports to the current account's favorites.
        /// </summary>
        /// <param name="reportIDs">The list of report IDs to be added.</param>
        public static void AddToFavorites(Int64[] reportIDs)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();

            ReportCommands.AddToFavorites(sessionInfo.AccountID, reportIDs);
        }


        /// <summary>
        /// Removes a list of reports from the current account's favorites.
        /// </summary>
        /// <param name="reportIDs">The list of report IDs to be removed.</param>
        public static void RemoveFromFavorites(Int64[] reportIDs)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();

            ReportCommands.RemoveFromFavorites(sessionInfo.AccountID, reportIDs);
        }
		#endregion


		#region Available Reports
        /// <summary>
        /// Gets a list of all reports a given principal can use.
        /// </summary>
        /// <param name="accountID">The principal's ID. Note: Unlike many other methods, the parameter is not overrriden by the session data.</param>
        /// <param name="accessRights">An array of access rights. An item will only be in the result list 
        /// if it has at least one of the acess rights specified. If null, the item needs to have at least read access to be 
        /// included in the result.</param>
        /// <returns>An array of Sceario IDs.</returns>
        public static EntityIDDataSet GetAvailableReports(Int64 accountID, ReportAccessRight[] accessRights)
        {
            // When no rights are given, a report qualifies with Administrator or Read.
            if (accessRights == null)
            {
                accessRights = new ReportAccessRight[] { ReportAccessRight.Administrator, ReportAccessRight.Read };
            }

            // Groups come from the session account, while the report lookup uses the accountID
            // argument. The two differ when called on behalf of another account.
            Principal principals = PrincipalCache.GetPrincipal(CommonSessionInfo.GetThreadSession().AccountID);

            // get all user group
            long[] containers = principals.GetContainingGroups(true, false);

            return ReportCommands.GetAvailableReports(accountID, containers, accessRights);
        }


        /// <summary>
        /// Gets a certain subset of all available reports.
        /// </summary>
        /// <returns></returns>
        public static CEntityList GetAllAvailableReports()
        {
            Int64 accountID = CommonSessionInfo.GetThreadSession().AccountID;

            List<Report> report = ReportCache.GetReports(GetAvailableReports(accountID, null));
            EntityNameDataSet favorites = GetFavoriteReports();

            // Owner IDs are collected once each, so the principal cache is queried without
            // duplicates.
            ArrayList ownerIDs = new ArrayList();
            foreach (Report report2 in report)
            {
                if (!ownerIDs.Contains(report2.OwnerID))
                {
                    ownerIDs.Add(report2.OwnerID);
                }
            }

            long[] principalIDs = new long[ownerIDs.Count];
            ownerIDs.CopyTo(principalIDs);

            List<Principal> principal = PrincipalCache.GetPrincipals(principalIDs);


            CEntityList results = new CEntityList();
            foreach (Report report2 in report)
            {
                Principal owner = principal.Find(delegate(Principal x) { return x.EntityID == report2.OwnerID; });

                // The nested right for this account, including rights via groups, drives every
                // flag below.
                ReportAccessRight right = report2.NestedRight(accountID, true);

                results.List.AddListRow(report2.EntityID,            // row id
                    report2.Timestamp,                                // row version
                    report2.ReportName,                               // name
                    owner.PrincipalName,                              // name of owner team or user
                    owner.PrincipalType == PrincipalTypeEnum.Group,   // isGroup

                    favorites.List.FindByEntityID(report2.EntityID) != null, // has favorite flag

                    right == ReportAccessRight.Administrator, // all rights
                    right == ReportAccessRight.Administrator, // default
                    right == ReportAccessRight.Administrator || // Edit
                        right == ReportAccessRight.Read, // View

                    right == ReportAccessRight.Administrator, // Execute

                    (int)right, 0, true);     // reports are always searchable

            }
            return results;
        }
		#endregion


        /// <summary>
        /// Applies the given group DS to a report right DS. Returns the strongest right for each report.
        /// </summary>
        /// <param name="rights">The report right DS.</param>
        /// <param name="reports">The report IDs.</param>
        /// <param name="groups">The group DS.</param>
        /// <returns></returns>
        private static AccessRightsDataSet ApplyGroupRights(AccessRightsDataSet rights, long[] reports, long[] groups)
        {
            if (rights == null)
            {
                rights = new AccessRightsDataSet();
            }

            // Each group's strongest rights are folded in. A right is only raised, never lowered,
            // so the result is the maximum across groups whatever their order.
            for (int i = 0; i < groups.Length; i++)
            {
                AccessRightsDataSet strongRights = getStrongRights(reports, groups[i]);

                if (strongRights != null)
                {
                    // Iterate over the rows in the proposal.
                    for (int j = 0; j < strongRights.Rights.Rows.Count; j++)
                    {
                        // Load the strongest rights.
                        DataRow row = strongRights.Rights.Rows[j];

                        // Get the report right row in the report set.
                        AccessRightsDataSet.RightsRow reportRow = rights.Rights.FindByEntityID((long)row[strongRights.Rights.EntityIDColumn]);
                        if (reportRow == null)
                        {
                            // Must be inserted.

                            rights.Rights.ImportRow(row);
                        }
                        else
                        {
                            // The existing entry needs to be overridden if the proposed right is stronger than the existing one.
                            if (!row.IsNull(strongRights.Rights.AccessRightColumn) &&
                                    reportRow.AccessRight < (int)row[strongRights.Rights.AccessRightColumn])
                            {
                                // The lower existing value is replaced. A null proposed right
                                // leaves the existing row alone.
                                reportRow.AccessRight = (int)row[strongRights.Rights.AccessRightColumn];
                            }
                        }
                    }
                }
            }
            return rights;
        }


        /// <summary>
        /// This method is retrieving strongest right on reports.
        /// </summary>
        /// <param name="reports">Report IDs.</param>
        /// <param name="principalID">Principal id.</param>
        /// <returns>Returns AccessRightDataSet.</returns>
        private static AccessRightsDataSet getStrongRights(long[] reports, long principalID)
        {
            return ReportCommands.GetStrongRights(reports, principalID);
        }


        /// <summary>
        /// This method is retrieving strongest right on reports for a current user.
        /// </summary>
        /// <param name="reports">Report IDs.</param>
        /// <returns>Returns AccessRightDataSet.</returns>
        private static AccessRightsDataSet getStrongRights(long[] reports)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            return ReportCommands.GetStrongRights(reports, sessionInfo.AccountID);
        }


        /// <summary>
        /// Gets the current user's favorite reports.
        /// </summary>
        /// <returns>A NameValueDataSet containing the IDs and names of the current user's favorite reports.</returns>
        public static EntityNameDataSet GetFavoriteReports()
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();

            return ReportCommands.GetFavoriteReports(sessionInfo.AccountID);
        }


        /// <summary>
        /// This method gets a report data set from an id data set
        /// The reports are taken from the cache
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public static ReportDataSet[] GetReportsByDataSet(EntityIDDataSet ids)
        {
            List<Report> allReports = ReportCache.GetReports(ids);

            List<Int64> reportIDs = new List<long>(allReports.Count);

            Int64 accountID = CommonSessionInfo.GetThreadSession().AccountID;

            foreach (Report report in allReports)
            {
                if (report.NestedRight(accountID, true) != ReportAccessRight.None)
                {
                    reportIDs.Add(report.EntityID);
                }
            }

            // Reports the account has no right on are filtered out, then the remaining IDs are
            // read from the cache again to build the client data sets.
            ReportDataSet[] result = DataUtil.GetClientReportDataSet(ReportCache.GetReports(reportIDs.ToArray()));
            return result;
        }

        /// <summary>
        /// This method gets reports for the reportids
        /// </summary>
        /// <param name="reportIDs"></param>
        /// <returns></returns>
        public static ReportDataSet[] GetReportsByIDs(long[] reportIDs)
        {
            List<Report> allReports = ReportCache.GetReports(reportIDs);

            List<Int64> reportIDs2 = new List<long>(allReports.Count);

            Int64 accountID = CommonSessionInfo.GetThreadSession().AccountID;

            foreach (Report report in allReports)
            {
                if (report.NestedRight(accountID, true) != ReportAccessRight.None)
                {
                    reportIDs2.Add(report.EntityID);
                }
            }

            ReportDataSet[] result = DataUtil.GetClientReportDataSet(ReportCache.GetReports(reportIDs2.ToArray()));
            return result;
        }


        private static void CheckOrganizationReport(Int64 accountID, ReportDataSet report)
        {
            // With no data set, no report row or null criteria, there is nothing to check and no
            // access is demanded.
            if (report == null || report.ABReports.Count == 0 || report.ABReports[0].IsCriteriasNull())
            {
                return;
            }
            string criterias = report.ABReports[0].Criterias;

            if (!String.IsNullOrEmpty(criterias))
            {
                SelraNia.Common.ClientDataSets.CSearchDataSet search = new CSearchDataSet();

                criterias = FixLegacyCriterias(criterias);

                using (TextReader reader = new StringReader(criterias))
                {
                    search.ReadXml(reader);
                    reader.Close();
                }
                // Only the first Search row is inspected. CrossData 1 needs OperationCode.All
                // access, and any other value or a null needs none beyond the caller's own checks.
                if (!search.Search[0].IsCrossDataNull() && search.Search[0].CrossData == 1)
                {
                    StandAloneLogic.CheckAccess(accountID, OperationCode.All);
                }
            }
        }

        private static void updateReportUsers(long accountID, ReportDataSet ds)
        {
            // resolve users
            DataUtil.ResolveUsers(ds, ds.Principals, ds.Principals.PrincipalIDColumn, ds.Principals.EmailColumn, ds.Principals.PrincipalNameColumn);

            // Add users/Teams to rights set
            List<Int64> adminUsers;
            List<Int64> regularUsers;
            getUsersFromRightsTable(ds, out adminUsers, out regularUsers);

            SetReportRights(accountID, ds.ABReports[0].ReportID, regularUsers.ToArray(), adminUsers.ToArray());
        }

        private static void updateReportDetails(ReportDataSet ds)
        {
            // Details are written only when the report row itself is Modified. Rights are handled
            // separately by updateReportUsers.
            if (ds.ABReports[0].RowState == DataRowState.Modified)
            {
                ReportDetailsStruct report = new ReportDetailsStruct();
                var reportData = ds.ABReports[0];
                CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();

                report.Criterias = reportData.Criterias;
                report.Name = reportData.Name;
                report.OwnerID = reportData.OwnerID;
                report.ReportID = reportData.ReportID;
                report.Layout = (LayoutType)reportData.LayoutType;
                report.Fields = getFieldsString(ds);
                if (sessionInfo.ClientVersion >= SelraNia.Common.ReportService.ViewlessReport.VersionSupportsExcelResponse)
                {
                    report.ResponseColumn = reportData.ResponseColumn;
                    report.StatusColumn = reportData.StatusColumn;
                }

                SetReportDetails(report);
            }
        }

        /// <summary>
        /// This method updates changes in Ownerid, Name, Criterias.
        /// </summary>
        /// <param name="report">Contains update information.</param>
        /// <returns>Returns ReportDataSet.</returns>
        public static ReportDataSet SetReportDetails(ReportDetailsStruct report)
        {
            ReportCommands.SetReportDetails(report);
            ReportDataSet[] res = DataUtil.GetClientReportDataSet(ReportCache.GetReports(new long[] { report.ReportID }, true));

            return res[0];
        }


        private static void getUsersFromRightsTable(ReportDataSet reportCDS, out List<Int64> adminUserList, out List<Int64> regularUserList)
        {
            adminUserList = new List<Int64>();
            regularUserList = new List<Int64>();
            // Only Administrator and Read rows are collected, and rows with any other right are
            // dropped. A principal with both rows appears in both lists.
            foreach (ReportDataSet.RightsRow right in reportCDS.Rights)   //get user and team groups
            {
                if(right.Right == (int)ReportAccessRight.Administrator)
                {
                    adminUserList.Add(right.PrincipalID);
                }
                else if(right.Right == (int)ReportAccessRight.Read)
                {
                    regularUserList.Add(right.PrincipalID);
                }
            }
        }

        /// <summary>
        /// This method uses the report cache. The report ReportCache.GetReport() searches for the report in the cache first
        /// to find the report in the cache it checks the timestamp against the changed array, if there is an entry (it has been changed)
        /// it reloads the report from the database.
        /// </summary>
        /// <param name="reportID"></param>
        /// <returns></returns>
        protected internal static Report GetValidReport(long reportID)
        {
            // Missing reports surface as LogicException with InvalidData rather than a null.
            Report report = ReportCache.GetReport(reportID, true);

            if (report == null)
            {
                throw new LogicException("Report " + reportID + " doesn't exist", ServerErrorCodes.InvalidData);
            }

            return report;
        }

        /// <summary>
        /// The client versions 1.300 up to 1.307 were still using PHP functions which didn't understand true and false but required 0 and 1.
        /// Thus we have to make sure the criterias sent by versions 1.300 up to 1.307 are fixed to contain 0 and 1 instead of true and false.
        /// </summary>
        private static string FixLegacyCriterias(string criterias)
        {
            if (String.IsNullOrEmpty(criterias))
            {
                return criterias;
            }
            // Only these exact lower-case tags are rewritten. For example,
            // <CrossData>true</CrossData> becomes <CrossData>1</CrossData>. Null or empty input is
            // returned unchanged.
            return criterias
                .Replace("<CrossData>false</CrossData>", "<CrossData>0</CrossData>")
                .Replace("<CrossData>true</CrossData>", "<CrossData>1</CrossData>");
        }
    }
}
