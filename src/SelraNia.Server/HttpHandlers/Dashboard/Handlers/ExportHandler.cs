/*
 * Exports dashboard data as Excel or PDF in two round trips. The first request builds the file
 * into a MemoryStream, parks it in the static ExcelFiles dictionary under a new Guid and returns
 * that Guid. A second request carrying the Guid streams the file back and removes it. The first
 * request takes one of two paths: IsOldLogic builds Excel from raw row data with ExcelExport,
 * while the other path hands document IDs, columns, grouping and sorting to
 * ReportsModal.ExportReport. ExcelFiles is shared by all requests, so every read or write of it
 * happens under a lock on the dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Common.Logging;
using Item = SelraNia.Shared.Web.Common.Entities.Item;
using System;
using fastJSON;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class ExportHandler : HandlerBase
    {
        /// <summary>
        /// Holds Excel files geberated in background until they are sent to the client.
        /// Using the id as a key.
        /// </summary>
        static Dictionary<Guid, MemoryStream> ExcelFiles =
            new Dictionary<Guid, MemoryStream>();

        public override void HandleRequest(HttpContext context)
        {
            // A non-empty Guid marks the second request of the exchange. The ExportType sent with
            // it only decides the file name and content type, so it should be the type returned by
            // the first request.
            string sGuid = context.GetValue("Guid","");
			ExportType exportType = context.GetValue<ExportType>("ExportType", ExportType.Excel);

            // Previous request, send file to client on next request
            if (!string.IsNullOrEmpty(sGuid))
            {
                SendFileToClient(context, sGuid, exportType);
                return;
            }
            
            string data = context.GetValue("data", "");
            
            // DelegateID is stored as principalId. It is distinct from principal.PrincipalID, and
            // ExportReport receives both.
            int principalId = context.GetValue("DelegateID", -1);
            string imagestr = context.GetValue("Image", "");
            bool isOldLogic = context.GetValue("IsOldLogic", false);

            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            
            if (isOldLogic)
            {
                // On this path, data holds the grid rows themselves as a JSON array of arrays, and
                // GetItem turns each cell into a string.
                List<List<string>> items = GetItem(data);
                List<GridColumn> columns = JSONHelper.ToObject<List<GridColumn>>(context.GetValue("Columns", "[]"));
                string title = context.GetValue("Title", "");
                var export = new ExcelExport(principalId);
               
                
                // The whole workbook is built in memory before any reply is sent.
                MemoryStream msExcelData = export.CreateExcel(principal, columns, items, imagestr, title,  ExportFormat.Data);
                
                // save it for future use
                Guid guid = Guid.NewGuid();
                // Dictionary is not thread-safe and requests run concurrently, so the add is
                // locked. Add would throw on a duplicate key, which a fresh NewGuid makes
                // practically impossible.
                lock (ExcelFiles)
                {
                    ExcelFiles.Add(guid, msExcelData);
                }
                   
                // return id to client
                var res = new StringJson<string>(guid.ToString());  
                // The reply is only the Guid string, and the client must send it back as Guid to
                // fetch the file.
                string jsonex = JSONHelper.ToJSON(res);

                context.Write(jsonex);
                return;
            }
            
            long teamID = context.GetValue("TeamID", -1L);
            // On this path, data is a JSON array of document IDs, not rows: "[5,9]" becomes {5,
            // 9}.
            long[] docIDs = JSONHelper.ToObject<List<long>>(data).ToArray();
            List<ColumnItem> columns2 = JSONHelper.ToObject<List<ColumnItem>>(context.GetValue("Columns", "[]"));
            List<FieldProperties> fieldsProperties = JSONHelper.ToObject<List<FieldProperties>>(context.GetValue("FieldsProperties", "[]"));
            List<GroupingItem> groups = JSONHelper.ToObject<List<GroupingItem>>(context.GetValue("GroupingField", "[]"));
            string sortField = context.GetValue("SortField", "NoSort");
            int sortOrder = context.GetValue("SortOrder", -1);
            string viewName = context.GetValue("ViewName", "");
            long viewID = context.GetValue("ViewID", -1l);
            string AdditionalInfoData = context.GetValue("AdditionalInfoData", "");
            ReportDesign reportDesign = new ReportDesign();
            bool ignorePermissions = false;
            MemoryStream ms = null;
            
            // An ID column is prepended here. Required fields inserted at index 0 further down end
            // up in front of it.
            columns2.Insert(0, new ColumnItem(-1, "ID", 0, 0));

            // View settings apply only when a ViewID is given. Otherwise reportDesign keeps its
            // defaults and ignorePermissions stays false.
            if (viewID  > 0)
            {
                ViewItem view = DashboardModal.Modal.GetView(principalId, viewID);
                if (view != null && view.Query != null)
                {
                    reportDesign.PageOrientation = view.Query.PageOrientation;
                    reportDesign.LimitUpdates = view.Query.LimitUpdates;
                    reportDesign.LimitComments = view.Query.LimitComments;
                    // The view's IgnorePermissions is later passed to both AddRequiredFields and
                    // ExportReport.
                    ignorePermissions = view.Query.IgnorePermissions;
                }

                // Required fields are added only for Excel exports. Mode 1 puts them before all
                // columns, mode 2 after them, and any other value adds none.
                if (exportType == ExportType.Excel && view != null && view.Query != null)
                {
                    if (view.Query.ExportRequiredFields == 1)
                    {
                        var required = Logic.GridLogic.Modal.AddRequiredFields(principalId, columns2, view.Query.Types, ignorePermissions);
                        columns2.InsertRange(0, required);
                    }
                    else if (view.Query.ExportRequiredFields == 2)
                    {
                        var required = Logic.GridLogic.Modal.AddRequiredFields(principalId, columns2, view.Query.Types, ignorePermissions);
                        columns2.AddRange(required);
                    }
                }

                // When DashboardMaxEntries is positive and the client sent exactly that many IDs,
                // the report is built from the view rather than the ID list. With a limit of 500,
                // 500 IDs use the view, while 499 IDs skip this call.
                int maxEntries = SettingsModal.Modal.GetServerSettings("DashboardMaxEntries", 0);
                if (maxEntries > 0 && docIDs.Length == maxEntries)
                {
                    // A PDF export asks ExportReport for ExportFormat.Excel and anything else asks
                    // for ExportFormat.Data. Inside this block viewID > 0 holds, so the view ID
                    // and true are passed, and this overload takes the view instead of docIDs and
                    // teamID.
                    ms = WebModal.ReportsModal.ExportReport(viewName, principal.PrincipalID, principalId, view, columns2, fieldsProperties, groups, sortField, sortOrder, reportDesign, exportType == ExportType.Pdf ? ExportFormat.Excel : ExportFormat.Data, false, viewID > 0 ? viewID : 0, AdditionalInfoData, viewID > 0, ignorePermissions, false);
                }
            }

            // ms is null unless the view-based export above ran and returned a stream. In that
            // case the report is built from the explicit docIDs together with teamID.
            if (ms == null)
            {
                ms = WebModal.ReportsModal.ExportReport(viewName, principal.PrincipalID, principalId, docIDs, columns2, fieldsProperties, groups, sortField, sortOrder, reportDesign, exportType == ExportType.Pdf ? ExportFormat.Excel : ExportFormat.Data, false, viewID > 0 ? viewID : 0, AdditionalInfoData, viewID > 0, ignorePermissions, teamID);
            }

            // save it for future use
            Guid guid2 = Guid.NewGuid();
            lock (ExcelFiles)
            {
                ExcelFiles.Add(guid2, ms);
            }

            // return id to client
            var res2 = new Item2<string, string>(guid2.ToString(), exportType.ToString());
            // Unlike the old path, the reply pairs the Guid string with the export type name, such
            // as Pdf, so the client can send both back.
            string json = JSONHelper.ToJSON(res2);

            context.Write(json);
        }

        /// <summary>
        /// Second half of the exchange: it looks up the stored stream and removes it in one locked
        /// step, so each file is delivered at most once, then writes it as a download.
        /// </summary>
        public void SendFileToClient(HttpContext context, string sGuid, ExportType exportType)
        {
            // new Guid throws FormatException for a string that is not a valid Guid, before the
            // dictionary is touched.
            Guid guid = new Guid(sGuid);
            Log.GetLog().Debug($"Sending {exportType.ToString()} report to client, GUID: {sGuid}");

            // retrieve file and send to client
            MemoryStream ms;
            bool found;
            lock (ExcelFiles)
            {
                // TryGetValue and Remove share one lock, so two requests with the same Guid cannot
                // both get the stream. Remove on a missing key simply returns false.
                found = ExcelFiles.TryGetValue(guid, out ms);
                ExcelFiles.Remove(guid);
            }
            // An unknown or already-fetched Guid leaves the response untouched.
            if (found)
            {
                
                if (ms != null)
                {
                    // Any type other than Pdf gets the .xlsx name.
                    string filename = "Dashboard" + (exportType == ExportType.Pdf ? ".pdf" : ".xlsx");

                    // Clearing the response drops anything already buffered, so only the file
                    // bytes go out.
                    context.Response.Clear();
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();

                    context.Response.AddHeader("content-disposition", "attachment; filename=" + filename);
                    // Only Excel and Pdf set a content type. Other ExportType values keep whatever
                    // the cleared response has.
                    switch (exportType)
                    {
                        case ExportType.Excel:
                            context.Response.AddHeader("Content-Type", "application/Excel");
                            context.Response.ContentType = "application/vnd.xls";
                            break;
                        case ExportType.Pdf:
                            context.Response.AddHeader("Content-Type", "application/pdf ");
                            context.Response.ContentType = "application/vnd.pdf";
                            break;
                    }

                    // Content-Length is the full stream length, and ToArray copies the whole
                    // buffer regardless of the stream's current position.
                    context.Response.AddHeader("Content-Length", ms.Length.ToString());
                    context.Response.BinaryWrite(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Converts a JSON array of arrays into rows of strings using fastJSON. Each cell goes
        /// through ToString, so non-string cells appear in their default text form.
        /// </summary>
        private List<List<string>> GetItem(string data)
        {
            List<List<string>> items = new List<List<string>>();
            var list = JSON.Parse(data) as IList;
            
            foreach (object obj in list)
            {
                var obj2 = obj as IList;
                List<string> iList = obj2.Cast<object>().Select(oStr => oStr.ToString()).ToList();
                items.Add(iList);
            }

            return items;
        }
    }
}
