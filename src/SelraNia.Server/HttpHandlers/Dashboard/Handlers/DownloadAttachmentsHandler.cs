/*
 * Builds a zip of the attachments stored in chosen fields of the items behind a dashboard view or
 * statistic, and sends it as a file download. The request supplies the field IDs, an optional
 * file-name pattern, and a view or statistic ID. The matching items are loaded, and every
 * attachment ID listed in a requested field is fetched and written to a per-delegate temp folder.
 * That folder is then zipped, both are deleted, and the zip bytes are written to the response. Any
 * exception is logged and returned as a JSON error body instead of a file.
 */
namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    using System.Web;
    using System;
    using SelraNia.Server.Common.StaticFields;
    using Utilities;
    using SelraNia.Common.Logging;
    using System.Linq;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using SelraNia.Shared.Web.Common.Helpers;
    using SelraNia.Shared.Web.Common.Entities.Templates;
    using SelraNia.Shared.Web.Common.Entities;
    using ICSharpCode.SharpZipLib.Zip;
    using static SelraNia.Server.Data.Dashboard.WebModal;
    using SelraNia.Server.Data.Dashboard;
    using SelraNia.Common.Types;
    using SelraNia.Shared.Web.Common.Entities.Views;
    using SelraNia.Server.Common.Helpers;
    using SelraNia.Server.Calculations.Utilities;
    using SelraNia.Server.Logic;

    class DownloadAttachmentsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            Log.GetLog().Debug("Download attachments - start");
            List<long> fieldIDs = JSONHelper.ToObject<List<long>>(context.GetValue("fieldIDs", "[]"));
            string exportFormat = context.GetValue("exportFormat", "");

            long viewId = 0;
            // TryParse leaves 0 when the value is missing or not a number, so the view branch is
            // skipped unless a positive ID is given.
            long.TryParse(context.GetValue("ViewID", ""), out viewId);
            long statisticsID = 0;
            long.TryParse(context.GetValue("StatisticsID", ""), out statisticsID);

            Dictionary<long, Item> itemsCache = new Dictionary<long, Item>();

            List<Attachment> returnAttachments = new List<Attachment>();
            long delegateID = context.GetValue("DelegateID", -1L);
            var tempFolderPath = Path.Combine(Path.GetTempPath(), "Downloads_" + delegateID);
            int fileCount = 0;
            try
            {
                List<Item> viewItems = new List<Item>();
                // The view ID takes priority over the statistic ID. If neither is positive, the
                // item list stays empty and an empty archive is sent.
                if (viewId > 0)
                {
                    Log.GetLog().DebugFormat("Download attachments for view {0}", viewId);
                    var view = DashboardModal.Modal.GetView(delegateID, viewId, loadQueryTemplatesAndFilldate: true);
                    view.Query.DateRange.RecalcDates();
                    List<long> docIDs = GridLogic.Modal.GetDocIDsByView(delegateID, view, -1, false);
                    viewItems = ItemCacheHelper.GetItems(docIDs, ref itemsCache);
                }
                else if (statisticsID > 0)
                {
                    // A statistic is resolved through the view it points to, and the items come
                    // from that view.
                    Statistic statistics = DashboardModal.Modal.GetStatistic(delegateID, statisticsID, loadQueryTemplatesAndFilldate: true);
                    ViewItem view = DashboardModal.Modal.GetView(delegateID, statistics.ViewID, loadQueryTemplatesAndFilldate: true);
                    Log.GetLog().DebugFormat("Download attachments for view {0} of statistics {1}", viewId, statisticsID);
                    List<long> docIDs = GridLogic.Modal.GetDocIDsByView(delegateID, view, -1, false);
                    viewItems = ItemCacheHelper.GetItems(docIDs, ref itemsCache);
                }
                if (viewItems != null)
                {
                    Log.GetLog().DebugFormat("Download attachments, item count: {0}", viewItems.Count);
                }
                // Any leftover folder from an earlier request by the same delegate is removed, so
                // only this request's files end up in the archive.
                if (Directory.Exists(tempFolderPath))
                {
                    Directory.Delete(tempFolderPath, true);
                }
                Directory.CreateDirectory(tempFolderPath);

                for (int i = 0; i < viewItems.Count(); i++)
                {
                    viewItems[i].FieldsValues.ForEach(fv =>
                    {
                        // A field value holds a comma-separated list of attachment IDs. Values
                        // from fields that were not requested, and null values, are skipped.
                        if (fieldIDs.Contains(fv.FieldID) && fv.Value != null)
                        {
                            var AIDs = fv.Value.Split(',').ToList();
                            AIDs.ForEach(aID =>
                            {
                                // Empty segments, such as from "5,,7" or a trailing comma, are
                                // ignored. A segment that is not a number makes long.Parse throw,
                                // which fails the whole request through the catch below.
                                if (!string.IsNullOrEmpty(aID))
                                {
                                    var att = Modal.GetAttachment(delegateID, fv.DocID, long.Parse(aID), ignoreSecurity: false);
                                    if (att == null)
                                    {
                                        // Returning here only leaves the lambda for this
                                        // attachment ID, so an attachment that cannot be loaded is
                                        // skipped and not counted.
                                        return;
                                    }
                                    var extension = att != null ? Path.GetExtension(att.Name.Replace("\"", "")) : "";
                                    string fileName;
                                    if (string.IsNullOrEmpty(exportFormat))
                                    {
                                        // Default name is the document ID plus the attachment name
                                        // without its extension. For example, DocID 42 with
                                        // "report.pdf" gives "42_report", and the extension is
                                        // added back on write.
                                        fileName = string.Format("{0}_{1}", fv.DocID.ToString(), extension.Length > 0 ? att.Name.Replace(extension, "") : att.Name);
                                    }
                                    else
                                    {
                                        // With a pattern, the name comes from the item's bookmark
                                        // values, so every attachment of one item gets the same
                                        // base name and relies on the numbering below to stay
                                        // distinct.
                                        fileName = ItemNumeratorHelper.Instance.ReplaceBookmarkValues(exportFormat, viewItems[i], null);
                                    }
                                    // Only the last path segment is kept, with leading and
                                    // trailing dots trimmed, so the file is written directly
                                    // inside the temp folder. If nothing is left, the name falls
                                    // back to the document ID.
                                    fileName = Path.GetFileName(fileName)?.Trim('.');
                                    fileName = !string.IsNullOrEmpty(fileName) ? fileName : fv.DocID.ToString();
                                    var outputFile = Path.Combine(tempFolderPath, fileName);

                                    // On a clash, the loop probes "(0)", "(1)" and so on. Because
                                    // cnt is post-incremented, it has to be stepped back once. For
                                    // example, if "42_report.pdf" exists but "42_report(0).pdf"
                                    // does not, the loop exits with cnt 1 and the name becomes
                                    // "42_report(0)".
                                    if (File.Exists(outputFile + extension))
                                    {
                                        var cnt = 0;
                                        while (File.Exists(outputFile + "(" + cnt++ + ")" + extension)) ;
                                        outputFile = outputFile + "(" + (--cnt) + ")";
                                    }
                                    File.WriteAllBytes(outputFile + extension, att.BinaryData);

                                    fileCount++;
                                }
                            });
                        }
                    });
                }
                Log.GetLog().DebugFormat("Download attachments, file count: {0}", fileCount);
                string archiveName;
                // GetTempFileName supplies a unique archive path outside the folder being zipped,
                // so the archive cannot include itself.
                string archivePath = Path.GetTempFileName();
                FastZip fastZip = new FastZip();
                fastZip.CreateZip(archivePath, tempFolderPath, true, string.Empty);
                // The archive is read fully into memory so that both temporary paths can be
                // deleted before the response is written.
                var bytes = File.ReadAllBytes(archivePath);
                File.Delete(archivePath);
                Directory.Delete(tempFolderPath, true);
                var ms = new MemoryStream(bytes);
                archiveName = "DownloadAttachments.zip";
                // Any previously buffered output and headers are cleared, so the response body is
                // only the zip bytes.
                context.Response.Clear();
                context.Response.ClearHeaders();
                context.Response.ClearContent();
                context.Response.AddHeader("content-disposition", "attachment; filename=" + archiveName);                
                context.Response.AddHeader("Content-Length", ms.Length.ToString());
                context.Response.BinaryWrite(ms.ToArray());

                // Ends the request pipeline here, so later handlers cannot append to the file
                // download.
                HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Failed to download attachments requested by principal " + delegateID, ex);
                // The error body carries the full exception text as JSON rather than an archive.
                JSONResult err = new JSONResult(ex.ToString());
                string err_JSON = JSONHelper.ToJSON(err);
                context.Write(err_JSON);
            }
        }
    }
}
