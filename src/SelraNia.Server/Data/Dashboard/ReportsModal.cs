/*
 * Serves the server side of dashboard reporting. It keeps scheduled report jobs and their
 * per-report mail signatures, stores export templates for each view as attachments, turns a view
 * or a list of item IDs into an Excel or PDF stream, and mails the result to users, groups,
 * delegates, plain addresses or the recipients recorded on each document. Views and saved reports
 * share one ID space: a positive entity ID is a view and a negated one is a saved report, and
 * ExecuteReport, ExecuteReportForDelegates and SendReportToTaskRecipients all branch on that sign.
 * Every mail path ends in SendReportByMail, which packs one rendered file plus optional extra
 * files into a system alert. Cross-view reports chain several views through sub-item and
 * connecting-field links into one Excel sheet, and the statistical report fills a fixed 32-column
 * sheet from a stored procedure.
 */
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Reporting.Server.Logic;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Jobs;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using Dapper;
using NPoco;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ReportItem = SelraNia.Shared.Web.Common.Entities.Reports.ReportItem;
using AttachmentDetails = SelraNia.Common.Types.AttachmentDetails;

namespace SelraNia.Server.Data.Dashboard
{	
	/// <summary>
	/// Holds no state besides the logger. Each method builds its own ReportSchedulerLogic and asks
	/// WebModal.Modal.GetDB() for the database on every call, so two instances behave the same.
	/// </summary>
	public class ReportsModal
	{
        /// <summary>
        /// Sender address that SendReportByMail uses only when the account principal passed to it
        /// cannot be loaded.
        /// </summary>
        private const string DEFAULT_FROM_MAIL = "donotanswer@mailer.example";
        /// <summary>
        /// Default mail subject, used when no subject is given; {0} gets the report name, so a
        /// report named Open tasks is mailed as Results for 'Open tasks'.
        /// </summary>
        private const string EMAIL_SUBJECT = "Results for '{0}'";

        /// <summary>
        /// Server logger, assigned once in the constructor and shared by every method of the
        /// instance.
        /// </summary>
        private SelraNia.Common.Logging.Log.InnerLog Log;

        public ReportsModal()
        {
            Log = SelraNia.Common.Logging.Log.ServerLog;
        }

        /// <summary>
        /// The license check comes first, so a delegate without reporting rights gets a
        /// LicenseException before any view, report or job is loaded. The result holds three
        /// things: a pickable list of views and saved reports, the delegate's scheduled jobs, and
        /// the delegate's mail signatures.
        /// </summary>
        public ScheduledReports GetScheduledReports(long delegateID)
        {
            Log.Debug("Entering GetScheduledReports, delegateID: " + delegateID);
            if (!DashboardModal.Modal.IsLicenseReporting(delegateID))
            {
                Log.Error("No reporting license for user " + delegateID);
                throw new LicenseException(GetType(), this, Common.Resources.Strings.NoReportingLicense);
            }
            var res = new ScheduledReports();
            var views = DashboardModal.Modal.GetAllViews(delegateID, true);
            // Saved reports for this delegate; the arguments after the delegate ID are passed as
            // given to DashboardModal.
            var reports = DashboardModal.Modal.GetReports(delegateID, -1, true, false);
            foreach (var view in views)
            {
                // Views keep their own positive ID, so they can share one list with saved reports
                // whose IDs are negated below.
                res.Reports.Add(new ReportItem() { ID = view.ViewID, Name = view.Name, ReportType = ReportTypeEnum.View });
            }
            foreach (var report in reports)
            {
                // Saved report IDs are negated to mark them as non-view entities. Report 17 shows
                // here as -17, and ExecuteReport later turns -17 back into 17 for
                // CreateOutlookReport.
                res.Reports.Add(new ReportItem() { ID = -report.ID, Name = report.Name, ReportType = ReportTypeEnum.Outlook });
            }
            var reportSchedulerLogic = new ReportSchedulerLogic();
            var wrapper = reportSchedulerLogic.LoadAllUserReportJobs(delegateID);
            // ReportJobs and Recurrences come back as parallel lists, so index i of one belongs to
            // index i of the other. Each pair becomes one ReportDetails entry.
            for (int i = 0; i < wrapper.ReportJobs.Count; i++)
            {
                var reportDetails = new ReportDetails()
                {
                    ReportJob = wrapper.ReportJobs[i],
                    Recurrence = wrapper.Recurrences[i]
                };
                res.ReportDetails.Add(reportDetails);
            }
            Log.Debug("Exiting GetScheduledReports, Reports Count: " + res.Reports.Count + ", ReportDetails Count: " + res.ReportDetails.Count);
            // The signatures are looked up with the delegate ID used as the principal ID, because
            // GetReportSignature filters on PrincipalID.
            res.reportSignatures = GetReportSignature(delegateID);
            return res;
        }

        /// <summary>
        /// Replaces the delegate's schedule for one report. Existing jobs for the same entity and
        /// the same ReportIdentifyUnique are removed first. The new job is then added only if its
        /// recurrence is enabled. With recurrence disabled, saving removes the schedule, deletes
        /// the signature and returns null.
        /// </summary>
        public ReportDetails SaveScheduledReport(long delegateID, ReportDetails reportDetails, ABReportSignature reportSignatures)
        {
            Log.Debug("Entering SaveScheduledReport, delegateID: " + delegateID + ", reportID: " + reportDetails.ReportJob.EntityId);
            if (!DashboardModal.Modal.IsLicenseReporting(delegateID))
            {
                Log.Error("No reporting license for user " + delegateID);
                throw new LicenseException(GetType(), this, Common.Resources.Strings.NoReportingLicense);
            }
            var reportSchedulerLogic = new ReportSchedulerLogic();
            // Loads every stored job for this entity, which may include several schedules told
            // apart by ReportIdentifyUnique.
            var wrapper = reportSchedulerLogic.LoadReportJobs(delegateID, reportDetails.ReportJob.EntityId);            

            if (wrapper.ReportJobs.Count > 0)
            {
                for (int i = 0; i < wrapper.ReportJobs.Count; i++)
                {
                   // Only the schedule with the same ReportIdentifyUnique is replaced; other
                   // schedules of the same report stay untouched.
                   if (wrapper.ReportJobs[i].ReportIdentifyUnique == reportDetails.ReportJob.ReportIdentifyUnique)
                   {
                        var oldReportDetails = new ReportDetails()
                        {
                            ReportJob = wrapper.ReportJobs[i],
                            Recurrence = wrapper.Recurrences[i]
                        };
                        // The stored job and its recurrence are removed before any add, so saving
                        // the same schedule twice never leaves two copies behind.
                        reportSchedulerLogic.Remove(oldReportDetails);
                   }
                }
            }
            // Enabled: add the job and upsert the signature. Disabled: the old job is already
            // gone, so only the signature is deleted and null tells the caller that no active
            // schedule remains.
            if (reportDetails.Recurrence.Enabled)
            {
                reportSchedulerLogic.Add(reportDetails);
                saveReportSignatures(reportSignatures);
            }
            else
            {
                deleteReportSignatures(reportSignatures);
                return null;
            }
            Log.Debug("Exiting SaveScheduledReport");
            return reportDetails;
        }

        /// <summary>
        /// Returns every export template of attachment types 11 and 12 for all views and languages,
        /// with the binary content included; Url is always selected as NULL.
        /// </summary>
        public List<ExportTemplate> GetExportTemplates()
        {
            Log.Debug("Entering GetExportTemplates");
            var db = WebModal.Modal.GetDB();
            var res = db.Fetch<ExportTemplate>(
                @"SELECT A.AttachID, A.Name, A.AttachType, A.BinaryData, ET.ViewID, NULL AS Url, ET.Interface 
FROM ABAttachments A
INNER JOIN ABExportTemplates ET ON ET.AttachID = A.AttachID
WHERE A.AttachType IN(11, 12)");
            Log.DebugFormat("Exiting GetExportTemplates attachments count: {0}", res.Count);
            return res;
        }

        /// <summary>
        /// Finds the type-12 template for one view in the caller's language. Any failure is logged
        /// and swallowed, so the caller gets null both when no template exists and when the lookup
        /// throws.
        /// </summary>
        public ExportTemplate GetPrintPreviewExportTemplate(long viewID, long delegateID)
        {
            ExportTemplate attachment = null;
            try
            {
                var principal = BusinessLogic.PrincipalInfo.GetPrincipal();
                // A thread principal ID of 1 or lower is replaced by the delegate's principal, so
                // the template language is taken from a real user's Lang.
                if (principal.PrincipalID <= 1)
                {
                    principal = DashboardModal.Modal.GetPrincipal(delegateID);
                }
                // Interface is matched against the principal's Lang, so a view can hold one such
                // template per language.
                var par = new { ViewID = viewID, Interface = principal.Lang };
                var db = WebModal.Modal.GetDB();
                // TOP 1 together with FirstOrDefault yields a single template or null; with
                // several matches, the database picks which one is returned.
                attachment = db.FirstOrDefault<ExportTemplate>(
                    @"SELECT TOP 1 A.AttachID, A.Name, A.AttachType, A.BinaryData, ET.ViewID, NULL AS Url, ET.Interface 
FROM ABAttachments A
INNER JOIN ABExportTemplates ET ON ET.AttachID = A.AttachID AND ET.ViewID = @ViewID AND ET.Interface = @Interface
WHERE A.AttachType = " + 12, par);
            }
            catch (Exception ex)
            {
                Log.Error("GetPrintPreviewExportTemplate failed!!", ex);
            }

           
            return attachment;
        }
        
        /// <summary>
        /// Stores each uploaded template as an attachment and links it to the view under its
        /// language, replacing earlier links of attachment type `type` for that view and language.
        /// All inserts and deletes run in one transaction. The method then returns every type-11
        /// and type-12 template of the view, not only the new ones.
        /// </summary>
        public List<ExportTemplate> AddExportTemplate(long delegateID, long viewID, int type, List<ExportTemplate> attachments)
        {
            // Builds a log-only summary such as [{Name: a},{Name: b}]; a null or empty list gives
            // [].
            string attNames = "[";
            string comma = "";

            if (attachments != null && attachments.Count > 0)
            {
                foreach (var att in attachments)
                {
                    attNames = attNames + comma + "{Name: " + att.Name + "}";
                    comma = ",";
                }
            }
            attNames = attNames + "]";

            Log.Debug("Entering AddExportTemplate Attachments: " + attNames + ", ViewID: " + viewID);
            // The thread principal becomes AttachedBy, and the delegate becomes
            // AttachedByDelegate.
            var principal = BusinessLogic.PrincipalInfo.GetPrincipal();
            var db = WebModal.Modal.GetDB();
            // The transaction makes each attachment insert, old-link delete and new-link insert
            // succeed or fail together.
            using (var transaction = db.GetTransaction())
            {
                foreach (var attachment in attachments)
                {
                    // The hash is computed only when the HashAttachment server setting is on (it
                    // defaults to true) and data is present. Size is the byte length of the data,
                    // or 0 when there is none.
                    var att = new ABAttachment()
                    {
                        Name = attachment.Name,
                        DisplayText = null,
                        TStamp = 1,
                        AttachType = (int)attachment.AttachType,
                        Notes = "",
                        AttachedOn = DateTime.Now,
                        AttachedBy = principal.PrincipalID,
                        AttachedByDelegate = delegateID,
                        BinaryData = attachment.BinaryData,
                        Hash = HashAttachmentRequired() && attachment.BinaryData != null ? DocLogic.GetAttachmentHash(attachment.BinaryData) : null,
                        Size = attachment.BinaryData != null ? attachment.BinaryData.Length : 0,
                    };
                    // The attachment is inserted first so that AttachID is filled in before the
                    // link row below refers to it.
                    db.Insert(att);
                    var exportTemplate = new ABExportTemplate() { AttachID = att.AttachID, ViewID = viewID, Interface = attachment.Interface };
                    var pars = new { ViewID = viewID, Interface = attachment.Interface, AttachType = type };
                    // Old links are deleted before the new link is inserted; in the other order
                    // the new link, whose attachment may have type `type`, would be deleted too.
                    // Only links whose attachment has type `type` are removed, so links of other
                    // types for the same view and language stay.
                    db.DeleteWhere<ABExportTemplate>("ViewID = @ViewID AND Interface = @Interface AND AttachID IN (select AttachID from ABAttachments where AttachType = @AttachType)", pars);
                    db.Insert(exportTemplate);
                }
                // Commits the template changes; the re-read below runs after the commit.
                transaction.Complete();

                var par = new { ViewID = viewID };
                // Re-reads all type-11 and type-12 templates of the view, so the list returned to
                // the caller replaces the one that was passed in.
                var attachments1 = db.Fetch<ExportTemplate>(
                    @"SELECT A.AttachID, A.Name, A.AttachType, A.BinaryData, ET.ViewID, NULL AS Url, ET.Interface 
FROM ABAttachments A
INNER JOIN ABExportTemplates ET ON ET.AttachID = A.AttachID AND ET.ViewID = @ViewID
WHERE A.AttachType = 11 OR A.AttachType = 12", par);
                attachments = attachments1.ConvertAll(att => (ExportTemplate)att);
            }
            Log.Debug("Exiting AddExportTemplate");
            return attachments;
        }

        /// <summary>
        /// Reads the HashAttachment server setting, defaulting to true when it is not set, and logs
        /// the result.
        /// </summary>
        private bool HashAttachmentRequired()
        {
            bool useHash = SettingsModal.Modal.GetServerSettings("HashAttachment", true);
            Log.Debug("Exiting HashAttachment: " + useHash);
            return useHash;
        }
        
        /// <summary>
        /// Removes one template attachment and its link rows for the given view; delegateID is only
        /// logged.
        /// </summary>
        public void DeleteAttachment(long delegateID, long viewID, long attachID)
        {
            Log.Debug("Entering DeleteAttachment delegateID: " + delegateID + ", viewID: " + viewID + ", attachID: " + attachID);
            // A negative view ID makes the call a no-op; nothing is deleted.
            if (viewID < 0) 
                return;
            
            var db = WebModal.Modal.GetDB();
            var pars = new { ViewID = viewID, AttachID = attachID };
            // Deletes the attachment row by primary key alone; the other properties of the stub
            // are not used.
            db.Delete(new ABAttachment { AttachID = attachID});
            // Removes only the links between this attachment and this view.
            string sql = "DELETE FROM ABExportTemplates WHERE ViewID = @ViewID AND AttachID = @AttachID";
            db.Execute(sql, pars);

            Log.Debug("Exiting DeleteAttachment");
        }

        /// <summary>
        /// Deletes the signature row that matches principal, report and ReportIdentifyUnique. A
        /// null argument does nothing, and database errors are logged and not passed on, so
        /// disabling a schedule never fails because of its signature.
        /// </summary>
        private void deleteReportSignatures(ABReportSignature reportSignatures)
        {
            try
            {
                if (reportSignatures != null)
                {
                    var db = WebModal.Modal.GetDB();
                    string sql = $@"
                    DELETE FROM ABReportSignatures                     
                    WHERE PrincipalID=@PrincipalID AND reportID=@reportID AND ReportIdentifyUnique=@ReportIdentifyUnique";
                    var pars = new
                    {
                        PrincipalID = reportSignatures.PrincipalID,
                        reportID = reportSignatures.reportID,
                        PrecedentText = reportSignatures.PrecedentText,
                        ReportIdentifyUnique = reportSignatures.ReportIdentifyUnique
                    };
                    db.Execute(sql, pars);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in delete reportSignatures", ex);
            }
           
        }

        /// <summary>
        /// Upserts a signature. It loads the principal's signatures and looks in memory for one
        /// with the same reportID and ReportIdentifyUnique. A match is updated in place; otherwise
        /// the signature is inserted. Errors are logged and swallowed.
        /// </summary>
        private void saveReportSignatures(ABReportSignature reportSignatures)
        {
            try
            {
                if (reportSignatures != null)
                {
                    var db = WebModal.Modal.GetDB();
                    int rows = 0;
                    // Loads every signature of the principal; the match on report and schedule key
                    // is done in the loop below.
                    var reportSignature = GetReportSignature(reportSignatures.PrincipalID);

                    for (int i = 0; i < reportSignature.Count; i++)
                    {
                        // A row counts as a match only when both reportID and ReportIdentifyUnique
                        // agree, so each schedule of a report keeps its own text and subject.
                        if (reportSignature[i].reportID == reportSignatures.reportID && reportSignature[i].ReportIdentifyUnique == reportSignatures.ReportIdentifyUnique)
                        {
                            string sql = $@"
                    UPDATE ABReportSignatures 
                    SET PrecedentText = @PrecedentText, Subject = @Subject
                    WHERE PrincipalID=@PrincipalID AND reportID=@reportID AND ReportIdentifyUnique =@ReportIdentifyUnique";
                            var pars = new
                            {
                                PrincipalID = reportSignatures.PrincipalID,
                                reportID = reportSignatures.reportID,
                                PrecedentText = reportSignatures.PrecedentText,
                                Subject = reportSignatures.Subject,
                                ReportIdentifyUnique = reportSignatures.ReportIdentifyUnique
                            };
                            // rows gets the affected-row count; the break stops after the first
                            // match.
                            rows = db.Execute(sql, pars);
                            break;
                        }
                    }
                    // Inserts when no match was found or when the update touched no rows.
                    if (rows == 0)
                    {
                        db.Insert(reportSignatures);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in Saving reportSignatures", ex);
            }
        }

        /// <summary>
        /// Fetches every signature stored for one principal, across all reports and schedules.
        /// </summary>
        private List<ABReportSignature> GetReportSignature(long principalID)
        {
            var db = WebModal.Modal.GetDB();
            var reportSignature = db.FetchWhere<ABReportSignature>(rs => rs.PrincipalID == principalID);
            return reportSignature;
        }

        /// <summary>
        /// Fetches the signatures of every principal whose reportID equals the given view ID.
        /// </summary>
        public List<ABReportSignature> GetScheduledReportSignature(long viewID)
        {
            var db = WebModal.Modal.GetDB();
            var reportSignature = db.FetchWhere<ABReportSignature>(rs => rs.reportID == viewID);
            return reportSignature;
        }

        /// <summary>
        /// Moves all scheduled jobs of sourceUser to targetUser. Each job is removed and then added
        /// again after swapping any creator or user ID equal to sourceUser. A job created by user 1
        /// for user 5, moved from 5 to 8, keeps creator 1 and gets user 8.
        /// </summary>
        public void TrandferUserScheduledReports(long sourceUser, long targetUser)
        {
            Log.DebugFormat("Entering TrandferUserScheduledReports, sourceUser: {0}, targetUser: {1}", sourceUser, targetUser);
            var reportSchedulerLogic = new ReportSchedulerLogic();
            var wrapper = reportSchedulerLogic.LoadAllUserReportJobs(sourceUser);
            Log.DebugFormat("TrandferUserScheduledReports UserReportJobs: {0}", wrapper.ReportJobs.Count);
            for (int i = 0; i < wrapper.ReportJobs.Count; i++)
            {
                var reportDetails = new ReportDetails()
                {
                    ReportJob = wrapper.ReportJobs[i],
                    Recurrence = wrapper.Recurrences[i]
                };

                // The job is removed before its IDs change, so the removal still matches the
                // stored job.
                reportSchedulerLogic.Remove(reportDetails);

                if (reportDetails.ReportJob.CreatorId == sourceUser)
                    reportDetails.ReportJob.CreatorId = targetUser;

                if (reportDetails.ReportJob.UserId == sourceUser)
                    reportDetails.ReportJob.UserId = targetUser;

                // Re-adds the job with its recurrence unchanged; only the IDs differ.
                reportSchedulerLogic.Add(reportDetails);
            }
            Log.Debug("Exiting TrandferUserScheduledReports");
        }

        /// <summary>
        /// Exports a whole view. It fetches the view's grid rows and loads the template and field
        /// definitions. When ignorePermisson is set it uses those of principal 1 as super admin
        /// instead. Rendering is then handed to ExportReportInner. viewID and showViewID go to the
        /// renderer to mark the output with the view.
        /// </summary>
        public MemoryStream ExportReport(string reportTitle, long principalID, long delegateID, ViewItem view, List<ColumnItem> columns, List<FieldProperties> fieldProperties, List<GroupingItem> groupingField,
           string sortField, int sortOrder, ReportDesign reportDesign, ExportFormat format = ExportFormat.Excel, bool useDelegateSettings = false, long viewID = 0, string additionalInfo = "", bool showViewID = false, bool ignorePermisson = false, bool throwExceptionIfReportIsEmpty = false)
        {
            Log.DebugFormat("Entering ExportToExcel, principalID: {0}, delegateID: {1}, view: {2}, columns: {3}", principalID, delegateID, view.ViewID, string.Join(",", columns.Select(column => column.FieldID != -1 ? column.FieldID.ToString() : column.Name)));
            Log.Debug("Getting items according to view");
            // Fetches all rows the view yields for this principal and delegate; the extra
            // arguments are passed to GetGridData as given.
            var items = DashboardModal.Modal.GetGridData(principalID, delegateID, view, -1, false, -1, -1, false);

            // The empty check runs only on request and before templates are loaded, so mail paths
            // that pass true stop early with a LogicException.
            if (throwExceptionIfReportIsEmpty && items.Count == 0)
            {
                throw new LogicException(Common.Resources.Strings.TheReportIsEmpty, ServerErrorCodes.AW_NoItemsTofinedWithCurrentSearchConditions);
            }

            Log.Debug("Finsihed Getting items, items Count: " + (items?.Count ?? 0));

            // Loads the delegate's templates and fields, which decide how each column value is
            // rendered.
            var templatesFields = TemplateModal.Modal.GetTemplates(delegateID, false, true);

            // Without permission filtering, the delegate's set is replaced by the set for
            // principal 1 as super admin, so fields hidden from the delegate still render.
            if (ignorePermisson)
            {
                var principal = new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.SelraNiaSuperAdmin.ToString() };
                templatesFields = TemplateModal.Modal.GetTemplates(principal, 1, false);
            }

            Log.Debug("ExportToExcel - got " + (templatesFields?.Templates?.Count ?? 0) + " templates and " + (templatesFields?.Fields?.Count ?? 0) + " fields");

            // The principal loaded here becomes the principal argument of ExportReportInner.
            var users = DashboardModal.Modal.GetPrincipal(principalID);
            return ExportReportInner(reportTitle, principalID, delegateID, columns, fieldProperties, groupingField,
                sortField, sortOrder, reportDesign, format, useDelegateSettings, viewID, additionalInfo, showViewID, items, templatesFields, users);
        }

        /// <summary>
        /// Exports a given list of document IDs instead of a view query. If the ArchiveEnabled
        /// setting is on, IDs the live query did not return are looked up in the archive database.
        /// Those rows, with their sub-items and activities, are appended before rendering.
        /// </summary>
        public MemoryStream ExportReport(string reportTitle, long principalID, long delegateID, long[] ids, List<ColumnItem> columns, List<FieldProperties> fieldProperties, List<GroupingItem> groupingField,
           string sortField, int sortOrder, ReportDesign reportDesign, ExportFormat format = ExportFormat.Excel, bool useDelegateSettings = false, long id = 0, string additionalInfo = "", bool showViewID = false, bool ignorePermisson = false, long groupID= -1)
        {
            Log.Debug("Entering ExportToExcel, principalID: " + principalID + ", delegateID: " + delegateID + ", ids: " + string.Join(",", ids.Select(i => i)) + ", columns: " + string.Join(",", columns.Select(column => column.FieldID != -1 ? column.FieldID.ToString() : column.Name)));
            Log.Debug("Getting items");
            // Works on a copy, so grouping columns added for the fetch never change the caller's
            // list; the original columns are still the ones passed to the renderer.
            List<ColumnItem> columnsList = new List<ColumnItem>(columns);
            foreach (var groupingItem in groupingField)
            {
                // Only real grouping levels add a column; null entries and the NoGrouping and
                // ParentItem_NoGrouping markers are skipped.
                if (groupingItem != null && groupingItem.Grouping != "NoGrouping" && groupingItem.Grouping != "ParentItem_NoGrouping")
                {
                    columnsList = GridLogic.Modal.AddGroupingColumnToColumns(columnsList, groupingItem);
                }   
            }

            List<long> idsList = ids.ToList();
            // Fetches the live items with their field values, honoring ignorePermisson and
            // groupID.
            var items = GridLogic.Modal.GetItemsWithFields(idsList, principalID, delegateID, columnsList, groupingField: groupingField, ignorePermisson: ignorePermisson, groupID: groupID);
            Log.Debug("Finsihed Getting items, items Count: " + (items?.Count ?? 0));

            var templatesFields = TemplateModal.Modal.GetTemplates(delegateID, false, true);
            
            if (ignorePermisson)
            {
                var principal = new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.SelraNiaSuperAdmin.ToString() };
                templatesFields = TemplateModal.Modal.GetTemplates(principal, 1, false);
            }

            Log.Debug("ExportToExcel - got " + (templatesFields?.Templates?.Count ?? 0) + " templates and " + (templatesFields?.Fields?.Count ?? 0) + " fields");
            Log.Debug("adding subitems and activities");
            var users = DashboardModal.Modal.GetPrincipal(principalID);
            // Archive lookup is off unless the ArchiveEnabled server setting is true.
            bool archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
            if (archiveEnabled)
            {
                // The dictionary is used as a set of DocIDs the live query returned. With ids
                // [1,2,3] and live items 1 and 3, archiveIDs becomes [2].
                Dictionary<long, long> dic = new Dictionary<long, long>();
                items.ForEach(i => dic[i.DocID] = i.DocID);
                List<long> archiveIDs = new List<long>();
                idsList.ForEach(i =>
                {
                    if (!dic.ContainsKey(i))
                    {
                        archiveIDs.Add(i);
                    }
                });
                if (archiveIDs.Count > 0)
                {
                    // A non-empty ArchiveDatabaseName gets a trailing dot so it can prefix table
                    // names, for example Arch becomes Arch.; an empty or blank name leaves the
                    // live database in use.
                    string archViewDB = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
                    if (!string.IsNullOrWhiteSpace(archViewDB))
                    {
                        archViewDB += ".";
                    }

                    // Archive rows are fetched with the delegate as both principal and delegate,
                    // using the original columns rather than the list with grouping columns added.
                    var itemsArcive = GridLogic.Modal.GetItemsWithFields(archiveIDs, delegateID, delegateID, columns, archViewDB, groupingField);
                    Log.Debug("GetExcelReport - got itemsArcive " + itemsArcive.Count);
                    var users1 = DashboardModal.Modal.GetPrincipal(delegateID);
                    // Adds sub-items and activities to archive rows, limited by the report
                    // design's comment and update limits.
                    GridLogic.Modal.AddSubItemsAndActivities(users1, delegateID, itemsArcive, archiveIDs.ToArray(), templatesFields, columns, archViewDB, reportDesign.LimitComments, reportDesign.LimitUpdates);

                    // Parent-item activities are fetched only when the columns need them for
                    // export.
                    if (GridLogic.Modal.NeedToGetItemActivitiesForView(columns, ColumnEnum.ColumnExport))
                    {
                        // Takes the first parent of each archive item that has parents.
                        long[] parentIDs = itemsArcive.Where(item => item.ParentItems != null && item.ParentItems.Count > 0).Select(item => item.ParentItems[0].DocID).ToArray();
                        int limitCommentsFromAttributes = 0;
                        string currentColumn = "ActivitiesAndComments";
                        // The values set on the two lines above are replaced through the out
                        // parameters by the column and comment limit that GetActivitiesParams
                        // derives from the columns.
                        GridLogic.Modal.GetActivitiesParams(columns, reportDesign.LimitComments, reportDesign.LimitUpdates, ColumnEnum.ColumnExport, out currentColumn, out limitCommentsFromAttributes);
                        GridLogic.Modal.AddParentItemActivities(users1, delegateID, itemsArcive, parentIDs, templatesFields, archViewDB, currentColumn, limitCommentsFromAttributes);
                    }
                    // Archive rows are appended after the live rows, so they follow them in the
                    // output unless the renderer sorts.
                    items.AddRange(itemsArcive);                    
                }
            }
            Log.Debug("finished adding subitems and activities");
            return ExportReportInner(reportTitle, principalID, delegateID, columns, fieldProperties, groupingField,
                sortField, sortOrder, reportDesign, format, useDelegateSettings, id, additionalInfo, showViewID, items, templatesFields, users);
        }

        /// <summary>
        /// Picks the base URL and the renderer, then renders the given items into a new stream. PDF
        /// goes to PDFReportLogic. Any other format goes to ExcelReportLogicAspose, unless the
        /// UseAsposeForExcelExport setting (default true) is off, in which case ExcelReportLogic is
        /// used. The delegate's principal is passed only when useDelegateSettings is set.
        /// </summary>
        private MemoryStream ExportReportInner(string reportTitle, long principalID, long delegateID, List<ColumnItem> columns, List<FieldProperties> fieldProperties, List<GroupingItem> groupingField, string sortField, 
            int sortOrder, ReportDesign reportDesign, ExportFormat format, bool useDelegateSettings, long viewID, string additionalInfo, bool showViewID, List<Item> items, TemplatesFields templatesFields, PrincipalItem principal)
        {
            bool useDateTime = DashboardModal.Modal.UseDateTime();
            int newLinesCount = DashboardModal.Modal.ExcelNumberOfNewLines();

            string url = "";
            // Application administrators get the URL tied to principalID; everyone else gets the
            // shared dashboard URL.
            if (BusinessLogic.PrincipalInfo.IsApplicationAdministrator)
            {
                //use url by ID
                url = DashboardModal.Modal.GetUrlByPrincipalID(principalID);
            }
            else
            {
                //use normal url
                url = DashboardModal.Modal.Url;
            }

            Log.Debug("creating new export logic");
            // Loaded for every export, but handed to the renderer only when useDelegateSettings is
            // true.
            var principalDelegate = DashboardModal.Modal.GetPrincipal(delegateID);
            var ms = new MemoryStream();
            if (format == ExportFormat.PDF)
            {
                var pdfExportLogic = new PDFReportLogic(delegateID, principal, templatesFields, useDateTime, groupingField, sortField, sortOrder, reportDesign, baseUrl: url, numberOfNewLines: newLinesCount, delegateItem: useDelegateSettings ? principalDelegate : null);
                // The PDF renderer receives viewID as its last argument.
                ms = pdfExportLogic.CreateReportPDF(columns, reportTitle, items, fieldProperties, viewID);
            }
            else if (SettingsModal.Modal.GetServerSettings("UseAsposeForExcelExport", true))
            {
                var excelExport = new ExcelReportLogicAspose(delegateID, principal, templatesFields, useDateTime, groupingField, sortField, sortOrder, reportDesign, baseUrl: url, numberOfNewLines: newLinesCount, delegateItem: useDelegateSettings ? principalDelegate : null);
                // This renderer gets the view ID as viewID, while the one below takes the same
                // value as id.
                ms = excelExport.CreateExcel(reportTitle, columns, fieldProperties, items, format: format, viewID: viewID, additionalInfo: additionalInfo, showViewID: showViewID);
            }
            else
            {
                var excelExport = new ExcelReportLogic(delegateID, principal, templatesFields, useDateTime, groupingField, sortField, sortOrder, reportDesign, baseUrl: url, numberOfNewLines: newLinesCount, delegateItem: useDelegateSettings ? principalDelegate : null);
                ms = excelExport.CreateExcel(reportTitle, columns, fieldProperties, items, format: format, id: viewID, additionalInfo: additionalInfo, showViewID: showViewID);
            }
            Log.Debug("creating excel");
            Log.Debug("Exiting ExportToExcel");
            return ms;
        }

        /// <summary>
        /// Puts the named triggers back into the WAITING state; meant for the list that
        /// PausePendingReport returned. An empty list does nothing.
        /// </summary>
        public void ResumePendingReport(List<QRTZ_SR_TRIGGER> triggers)
        {
            if (triggers.Count > 0)
            {
                var triggersNames = triggers.Select(t => t.TRIGGER_NAME).ToList();
                var db = WebModal.Modal.GetDB();
                string sql = "UPDATE QRTZ_SR_TRIGGERS SET TRIGGER_STATE = 'WAITING' WHERE TRIGGER_NAME IN (@0)";
                // NPoco expands the list bound to @0 into one parameter per trigger name.
                db.Execute(sql, triggersNames);
            }
        }

        /// <summary>
        /// Pauses every trigger currently WAITING and returns those rows, so the caller can later
        /// pass them to ResumePendingReport. Triggers in any other state are left alone.
        /// </summary>
        public List<QRTZ_SR_TRIGGER> PausePendingReport()
        {
            var db = WebModal.Modal.GetDB();
            var res = db.FetchWhere<QRTZ_SR_TRIGGER>(t => t.TRIGGER_STATE == "WAITING");

            // Pause the pending triggers
            if (res.Count > 0)
            {
                var triggersNames = res.Select(t => t.TRIGGER_NAME).ToList();
                string sql = "UPDATE QRTZ_SR_TRIGGERS SET TRIGGER_STATE = 'PAUSED' WHERE TRIGGER_NAME IN (@0)";
                db.Execute(sql, triggersNames);
            }
            return res;
        }

        /// <summary>
        /// Entry point for sending one report through up to three channels: explicit users and
        /// addresses, report delegates, and the recipients of each task. Extra attachments are
        /// loaded once and sent with every channel. The attachment rows are then deleted.
        /// userIdsToSend, emailsToSend and reportDelegatesIDs are read without null checks, so
        /// callers must pass lists.
        /// </summary>
        public void SendReport(long userId, long creatorId, long entityId, List<long> userIdsToSend, List<string> emailsToSend, 
            List<long> reportDelegatesIDs, bool sendReportToTaskRecipients, ExportFormat format,
            string sendReportToTaskRecipientsType = "TO", bool addDelegateAsCC = false, string subject = null, string precedentText = null, string FilterItemsIDs = "", string ReportCCRecipientsType = "",
            List<long> attachIDs = null, string localPath = "", long groupID = -1)
        {
            List<byte[]> attachments = new List<byte[]>();
            List<string> attachmentsNames = new List<string>();
            if (attachIDs != null && attachIDs.Count > 0)
            {
                // A missing attachment still adds empty bytes and an empty name, so the two lists
                // stay aligned by index for SendReportByMail.
                attachIDs.ForEach(aID => {
                    var att = WebModal.Modal.GetAttachment(creatorId, 0, aID);
                    byte[] data = att != null ? att.BinaryData : new byte[0];
                    attachments.Add(data);
                    attachmentsNames.Add(att != null ? att.Name : "");
                });
            }

            // Users and plain addresses are sent together, in one mail per report.
            if (userIdsToSend.Count > 0 || emailsToSend.Count > 0)
            {
                ExecuteCopy(userId, creatorId, entityId, userIdsToSend, emailsToSend, format, subject, precedentText, addDelegateAsCC, FilterItemsIDs, attachments, attachmentsNames, groupID);
            }
            if (reportDelegatesIDs.Count > 0)
            {
                ExecuteForDelegates(userId, creatorId, entityId, reportDelegatesIDs, format, subject, precedentText, addDelegateAsCC, FilterItemsIDs, attachments, attachmentsNames, groupID);
            }
            if (sendReportToTaskRecipients)
            {
                ExecuteReportToTaskRecipients(userId, creatorId, entityId, format, sendReportToTaskRecipientsType, addDelegateAsCC, subject, precedentText, FilterItemsIDs, ReportCCRecipientsType,
                    attachments, attachmentsNames, groupID);
            }
            // The extra attachments are deleted after every channel has sent, so attachIDs can be
            // used for only one send.
            if (attachIDs != null && attachIDs.Count > 0)
            {
                try
                {
                    Log.Debug("Entering DeleteAttachments : attachIDs: ");
                    var db = WebModal.Modal.GetDB();

                    foreach (long attID in attachIDs)
                    {
                        Log.Debug(attID + " ,");
                        db.Delete(new ABAttachment { AttachID = attID });
                    }
                    Log.Debug("Exiting DeleteAttachment");
                }
                catch (Exception)
                {
                    // Rethrows with the original stack, so a failed delete reaches the caller
                    // after the mails have already gone out.
                    throw;
                }
            }
        }

        /// <summary>
        /// Passes all arguments straight to ExecuteReport.
        /// </summary>
        private void ExecuteCopy(long userId, long creatorId, long entityId, List<long> userIdsToSend, List<string> emailsToSend, ExportFormat format,
            string subject = null, string precedentText = null, bool addDelegateAsCC = false, string FilterItemsIDs = "", List<byte[]> attachments = null, List<string> attachmentsNames = null, long groupID = -1)
        {
            ExecuteReport(userId, creatorId, entityId, userIdsToSend, emailsToSend, format, subject, precedentText, addDelegateAsCC, FilterItemsIDs, attachments, attachmentsNames, groupID);
        }

        /// <summary>
        /// Passes all arguments straight to ExecuteReportForDelegates.
        /// </summary>
        private void ExecuteForDelegates(long userId, long creatorId, long entityId, List<long> reportDelegatesIDs, ExportFormat format,
            string subject = null, string precedentText = null, bool addDelegateAsCC = false, string FilterItemsIDs = "", List<byte[]> attachments = null, List<string> attachmentsNames = null, long groupID = -1)
        {
            ExecuteReportForDelegates(userId, creatorId, entityId, reportDelegatesIDs, format, subject, precedentText, addDelegateAsCC, FilterItemsIDs, attachments, attachmentsNames, groupID);
        }

        /// <summary>
        /// Passes all arguments straight to SendReportToTaskRecipients.
        /// </summary>
        private void ExecuteReportToTaskRecipients(long userId, long creatorId, long entityId, ExportFormat format,
            string sendReportToTaskRecipientsType = "TO", bool addDelegateAsCC = false, string subject = null, string precedentText = null, string FilterItemsIDs = "", string ReportCCRecipientsType = "",
            List<byte[]> attachments = null, List<string> attachmentsNames = null, long groupID = -1)
        {
            SendReportToTaskRecipients(userId, creatorId, entityId, format, sendReportToTaskRecipientsType, addDelegateAsCC, subject, precedentText, FilterItemsIDs, ReportCCRecipientsType,
                attachments, attachmentsNames, groupID);
        }

        /// <summary>
        /// Renders the report once and sends it in one mail to all listed users and addresses. The
        /// file is rendered for principalID with delegateID as delegate. delegateID is also the
        /// account whose address becomes the sender.
        /// </summary>
        public void ExecuteReport(long principalID, long delegateID, long entityID, List<long> userIdsToSend, List<string> EmailsToSend, ExportFormat format,
            string subject = null, string precedentText = null, bool addDelegateAsCC = false, string FilterItemsIDs = "", List<byte[]> attachments = null, List<string> attachmentsNames = null, long groupID = -1)
        {
            Log.Debug("Entering ExecuteReport, principalID: " + principalID + ", delegateID: " + delegateID + ", entityID: " + entityID + ", userIdsToSend: " + string.Join(",", userIdsToSend.Select(id => id)));
            
            byte[] report = null;
            string reportName = "";
            // A positive ID is a view; the view path passes the item filter and group and asks for
            // an exception when the report is empty.
            if (entityID > 0)
            {                
                report = CreateViewReport(principalID, delegateID, entityID, out reportName, format, true, false, false, FilterItemsIDs, groupID);
            }
            else
            {
               
                // Anything else is a saved report stored under the negated ID: -17 renders report
                // 17.
                report = CreateOutlookReport(principalID, delegateID, -entityID, out reportName, format, true, false);
            }

            // Expands users and groups into addresses and adds the plain addresses at the end.
            var toList = BuildToList(userIdsToSend, EmailsToSend);

            var users = DashboardModal.Modal.GetPrincipal(principalID);

            // With addDelegateAsCC, the principal's own address is CC'd. A disabled view yields a
            // null file, which SendReportByMail skips.
            SendReportByMail(toList, delegateID, entityID, reportName, report, format, subject, precedentText, attachments, attachmentsNames, addDelegateAsCC ? new List<string> {users.Email} : new List<string>());
        }

        /// <summary>
        /// Expands the delegate list into individual users, merging group members and dropping
        /// duplicates. It then renders a separate report for each user, with that user as delegate,
        /// so each one gets only what they can see, and mails it to them.
        /// </summary>
        public void ExecuteReportForDelegates(long principalID, long delegateID, long entityID, List<long> reportDelegatesIDs, ExportFormat format,
            string subject = null, string precedentText = null, bool addDelegateAsCC = false, string FilterItemsIDs = "", List<byte[]> attachments = null, List<string> attachmentsNames = null, long groupID = -1)
        {
            Log.Debug("Entering ExecuteReportForDelegates, principalID: " + principalID + ", delegateID: " + delegateID + ", entityID: " + entityID + ", reportDelegatesIDs: " + string.Join(",", reportDelegatesIDs.Select(id => id)));
            
            List<long> usersIDs = new List<long>();
            foreach (var reportDelegatesID in reportDelegatesIDs)
            {
                var reportDelegate = PrincipalCache.GetPrincipal(reportDelegatesID);
                // Users are added directly and groups by their members; principals of any other
                // type are ignored.
                var type = reportDelegate.PrincipalType;
                switch (type)
                {
                    case PrincipalTypeEnum.User:
                        if (!usersIDs.Contains(reportDelegatesID))
                        {
                            usersIDs.Add(reportDelegatesID);
                        }
                        break;
                    case PrincipalTypeEnum.Group:
                        // The cached principal is cast to Group here, and its members' entity IDs
                        // are read from it.
                        var group = reportDelegate as Group;
                        foreach (var member in group.Members)
                        {
                            if (!usersIDs.Contains(member.EntityID))
                            {
                                usersIDs.Add(member.EntityID);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            // Loaded once, for the optional CC address.
            var users = DashboardModal.Modal.GetPrincipal(principalID);
            foreach (var userID in usersIDs)
            {
                byte[] report = null;
                string reportName = "";
                if (entityID > 0)
                {
                    // The user's ID stands in the delegate position, so the view is evaluated with
                    // that user's access.
                    report = CreateViewReport(principalID, userID, entityID, out reportName, format, true, false, false, FilterItemsIDs, groupID);
                }
                else
                {
                    report = CreateOutlookReport(principalID, userID, -entityID, out reportName, format, true, false);
                }
                // Users without a full principal record are skipped and get no mail.
                var userDelegate = UsersLogic.GetFullPrincipal(userID);
                if (userDelegate != null)
                {
                    List<string> toList = new List<string>();
                    toList.Add(userDelegate.Email);
                    SendReportByMail(toList, delegateID, entityID, reportName, report, format, subject, precedentText, attachments, attachmentsNames, addDelegateAsCC ? new List<string> { users.Email } : new List<string>());
                }
            }
            Log.Debug("Exiting ExecuteReportForDelegates");
        }

        /// <summary>
        /// Sends each task recipient a report limited to the documents they receive. A positive
        /// entity is a view; otherwise the saved report with the negated ID is used. The
        /// saved-report path takes no item filter, CC field type, extra attachments or group.
        /// </summary>
        public void SendReportToTaskRecipients(long principalID, long delegateID, long entityID, ExportFormat format,
            string sendReportToTaskRecipientsType = "TO", bool addDelegateAsCC = false, string subject = null, string precedentText = null, string FilterItemsIDs = "", string ReportCCRecipientsType = "",
            List<byte[]> attachments = null, List<string> attachmentsNames = null, long groupID = -1)
        {
            Log.Debug("Entering SendReportToTaskRecipients, principalID: " + principalID + ", delegateID: " + delegateID + ", entityID: " + entityID + ", format: " + format);
            
            if (entityID > 0)
            {
                SendViewReportToTaskRecipients(principalID, delegateID, entityID, format, sendReportToTaskRecipientsType, addDelegateAsCC, subject, precedentText, FilterItemsIDs, ReportCCRecipientsType,
                    attachments, attachmentsNames, groupID);
            }
            else
            {
                SendOutlookReportToTaskRecipients(principalID, delegateID, -entityID, format, sendReportToTaskRecipientsType, addDelegateAsCC, subject, precedentText);
            }
            Log.Debug("Exiting SendReportToTaskRecipients");
        }

        /// <summary>
        /// Renders a saved report. It takes the entity IDs the report yields for the delegate and
        /// sorts them by descending EntityID. The report logic builds the file and returns it
        /// Base64-encoded, and this method decodes it. reportName is set from the report cache, or
        /// empty when the report is unknown.
        /// </summary>
        public Byte[] CreateOutlookReport(long principalID, long delegateID, long entityID, out string reportName, ExportFormat format, bool throwExceptionIfReportIsEmpty = false, bool writeReportID = false)
        {
            Log.Debug("Entering CreateOutlookReport, principalID: " + principalID + ", delegateID: " + delegateID + ", entityID: " + entityID + ", format: " + format);
            Byte[] res = null;

            // The thread session must be set before GetEntityIDs, which runs for this delegate and
            // principal.
            BusinessLogic.PrincipalInfo.SetThreadSession(delegateID, principalID);
            var ds = ReportLogic.GetEntityIDs(delegateID, entityID);
            Log.Debug("Got " + ds.IDS.Count + " IDs");

            var report = ReportCache.GetReport(entityID);
            reportName = report?.ReportName ?? "";
            // Sorting through a DataView orders the IDs; rows with EntityID 3, 9 and 5 become [9,
            // 5, 3].
            var dataView = new DataView(ds.IDS);
            dataView.Sort = "EntityID DESC";
            long[] IDs = new long[dataView.Count];
            for (int x = 0; x <= dataView.Count - 1; x++)
            {
                IDs[x] = (long)dataView[x].Row["EntityID"];
            }
            
            // Only when asked; the mail paths pass true, so an empty saved report throws instead
            // of sending an empty file.
            if (throwExceptionIfReportIsEmpty && IDs.Length == 0)
            {
                throw new LogicException(Common.Resources.Strings.TheReportIsEmpty, ServerErrorCodes.AW_NoItemsTofinedWithCurrentSearchConditions);
            }

            Log.Debug("Getting Excel Report byte array");

            var reportResult = ReportLogic.GetExcelReport(principalID,delegateID, entityID, IDs, "", format, writeReportID:writeReportID);
            // The report logic returns Base64 text; decoding turns it into the file bytes mailed
            // out.
            res = System.Convert.FromBase64String(reportResult);
            
            Log.Debug("Exiting CreateOutlookReport");
            return res;
        }
        
        /// <summary>
        /// For a saved report, renders one file per task recipient holding only the documents that
        /// recipient receives, and mails it to them. The report name plus a language-dependent
        /// suffix names the file and, when no subject is given, the subject.
        /// </summary>
        private void SendOutlookReportToTaskRecipients(long principalID, long delegateID, long entityID, ExportFormat format,
            string sendReportToTaskRecipientsType = "TO", bool addDelegateAsCC = false, string subject = null, string precedentText = null)
        {
            Log.Debug($"Entering SendOutlookReportToTaskRecipients, principalID: {principalID}, delegateID: {delegateID}, entityID: {entityID}, format: {format}");

            BusinessLogic.PrincipalInfo.SetThreadSession(delegateID, principalID);
            var ds = ReportLogic.GetEntityIDs(delegateID, entityID);
            Log.Debug("Got " + ds.IDS.Count + " IDs");

            var report = ReportCache.GetReport(entityID);

            var dataView = new DataView(ds.IDS);
            dataView.Sort = "EntityID DESC";
            long[] IDs = new long[dataView.Count];
            for (int x = 0; x <= dataView.Count - 1; x++)
            {
                IDs[x] = (long)dataView[x].Row["EntityID"];
            }

            // Gives a map from user ID to the document IDs that user receives, built from the
            // report's items.
            var recipientsDic = GetDocRecipients(string.Join(",", IDs), sendReportToTaskRecipientsType);
            Log.Debug("Sending Report to tasks' recipients");
            var users = DashboardModal.Modal.GetPrincipal(principalID);
            foreach (long userID in recipientsDic.Keys)
            {
                var items = recipientsDic[userID].ToArray();

                Log.Debug($"Getting Excel Report byte array for user: {userID}");
                // The report is rendered from this recipient's document IDs, not from the report's
                // full ID list.
                var reportResult = ReportLogic.GetExcelReport(principalID, delegateID, entityID, items, "", format);
                var byteArray = System.Convert.FromBase64String(reportResult);

                var userDelegate = UsersLogic.GetFullPrincipal(userID);
                Log.Debug($"Sending report to user: {userID}");
                // he-IL recipients get the Hebrew suffix; all other languages get personal report.
                var reportSubject = report?.ReportName + " - " + (userDelegate.Lang == "he-IL" ? "דו”ח אישי" : "personal report");
                List<string> toList = new List<string>();
                toList.Add(userDelegate.Email);
                // The per-user name goes in the reportName slot, so it becomes the file name and
                // the default subject.
                SendReportByMail(toList, delegateID, entityID, reportSubject, byteArray, format, subject, precedentText, null, null, addDelegateAsCC ? new List<string> { users.Email } : new List<string>());
            }
            Log.Debug("Exiting SendOutlookReportToTaskRecipients");
        }

        /// <summary>
        /// Mails each recipient, TO or CC, of the given documents a PDF listing their documents in
        /// fixed task columns plus any required columns. Resource strings are localized per
        /// recipient by switching the thread culture. The culture of the last recipient stays on
        /// the thread after the loop.
        /// </summary>
        public void SendSubItemToViewReportToTaskRecipients(long principalID, long delegateID, List<long> docIds, List<ColumnItem> Requiredcolumns = null, List<byte[]> attachments = null, List<string> attachmentsNames = null)
        {
            Log.Debug("Entering SendSubItemToViewReportToTaskRecipients, principalID: " + principalID + ", delegateID: " + delegateID + ", docIds count: " + docIds.Count);

            BusinessLogic.PrincipalInfo.SetThreadSession(delegateID, principalID);

            // TOAndCC makes GetDocRecipients merge the TO and CC recipients of each document.
            string sendReportToTaskRecipientsType = "TOAndCC"; // can copy to completion in sub item to view
            ExportFormat format = ExportFormat.PDF; // could be taken from template
            var recipientsDic = GetDocRecipients(string.Join(",", docIds), sendReportToTaskRecipientsType);
            Log.Debug("Sending Report to tasks' recipients");
            PrincipalItem users = DashboardModal.Modal.GetPrincipal(principalID);
            // Fixed column set; the third constructor argument of each column is passed as given.
            List<ColumnItem> columns = new List<ColumnItem>(){
                new ColumnItem(-1,"ID", 3),
                new ColumnItem(-1,"DocID", 3),
                new ColumnItem(-1,"Subject", 4),
                new ColumnItem(-1,"From", 7),
                new ColumnItem(-1,"TO", 7),
                new ColumnItem(-1,"CC", 7),
                new ColumnItem(-1,"StartDate", 2),
                new ColumnItem(-1,"DueDate", 2),
                new ColumnItem(-1,"Status", 5)
            };
            if (Requiredcolumns != null)
            {
                // Extra columns come after the fixed ones.
                columns.AddRange(Requiredcolumns);
            }

            foreach (long userID in recipientsDic.Keys)
            {
                var items = recipientsDic[userID].ToArray();
                var userDelegate = UsersLogic.GetFullPrincipal(userID);

                // Both UI and formatting culture follow the recipient's language, so resources and
                // formatted values below come out in that language.
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(userDelegate.Lang);
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                Log.Debug($"Getting Excel Report byte array for user: {userID}");
                // Read after the culture switch, so the subject is in the recipient's language.
                string reportSubject = Common.Resources.Strings.AddSubItemsToViewSubject + " - " + Common.Resources.Strings.PersonalReport;
                var defaultReportDesign = new ReportDesign(PageOrientationEnum.Landscape, 0, 0);
                // Each recipient gets a new copy of the column list, so nothing done to the list
                // during one export carries into the next.
                MemoryStream ms = ExportReport(reportSubject, principalID, userID, items, new List<ColumnItem>(columns), new List<FieldProperties>(), new List<GroupingItem>() { new GroupingItem(false, "NoGrouping") },
                  "NoSort", -1, defaultReportDesign, format, true);
                Log.Debug("Done creating file");
                var byteArray = ms.ToArray();

                Log.Debug($"Sending report to user: {userID}");
                // -1 is passed as the report ID, which SendReportByMail only logs.
                SendReportByMail(new List<string>() { userDelegate.Email }, delegateID, -1, reportSubject, byteArray, format, null, null, attachments, attachmentsNames);
            }
            Log.Debug("Exiting SendSubItemToViewReportToTaskRecipients");
        }

        /// <summary>
        /// Renders a view as a file. The column, grouping, sort and page settings all come from the
        /// stored view. The name may come from a per-language JSON map. Returns null with an empty
        /// name when the view is inactive or has a negative ID. With FilterItemsIDs given, only
        /// those IDs are exported.
        /// </summary>
        public byte[] CreateViewReport(long principalID, long delegateID, long entityID, out string reportName, ExportFormat format, bool throwExceptionIfReportIsEmpty = false, bool useDelegateSettings = false, bool writeReportID = false, string FilterItemsIDs = "", long groupID = -1)
        {
            Log.Debug("Entering CreateViewReport, principalID: " + principalID + ", delegateID: " + delegateID + ", entityID: " + entityID + ", format: " + format);
            Byte[] res = null;
            List<ColumnItem> columns = new List<ColumnItem>();
            List<FieldProperties> fieldProperties = new List<FieldProperties>();

            Log.Debug("Getting view " + entityID);
            var view = DashboardModal.Modal.GetView(delegateID, entityID);
            // A disabled view returns null rather than throwing, and mail callers skip the null
            // file.
            if (!view.Active || view.ViewID < 0)
            {
                Log.Error(Common.Resources.Strings.View + " " + entityID + " " + Common.Resources.Strings.IsDisabled);
                reportName = "";
                return null;
            }
            // Relative date ranges are turned into concrete dates before the query runs.
            view.Query.DateRange.RecalcDates();
            // The view's columns are copied before the ID column is put at the front, so the
            // view's own list is left unchanged.
            view.Columns.ForEach(c => columns.Add(c));
            columns.Insert(0, new ColumnItem(-1, "ID"));
            reportName = view.Name;

            // A Lang value longer than 10 characters is read as JSON keyed by language.
            // Typographic quotes are first turned into plain ones, so {”en-US”:”Tasks”} becomes
            // {"en-US":"Tasks"} and the principal's language picks Tasks.
            if (!string.IsNullOrEmpty(view.Lang) && view.Lang.Length > 10)
            {
                var principal = UsersLogic.GetFullPrincipal(principalID);
                reportName = view.Lang.Replace("”", "\"");
                reportName = ((dynamic)fastJSON.JSON.ToObject<object>(reportName))[principal.Lang];
            }

            if (view.Query.FieldsProperties != null)
            {
                fieldProperties = view.Query.FieldsProperties;
            }

            // Defaults: no grouping, no sort and sort order -1, used when the view sets none.
            var grouping = new List<GroupingItem>() { new GroupingItem(false, "NoGrouping") };
            string sortField = "NoSort";
            int sortOrder = -1;

            if (view.Query.Grouping != null && view.Query.Grouping.Count > 0)
            {
                // At most two grouping levels are used, and the second counts only when the first
                // is a real grouping; the NoGrouping markers count as none.
                if (!string.IsNullOrEmpty(view.Query.Grouping[0].Grouping) && view.Query.Grouping[0].Grouping != "NoGrouping" && view.Query.Grouping[0].Grouping != "ParentItem_NoGrouping")
                {
                    grouping = new List<GroupingItem>();
                    grouping.Add(view.Query.Grouping[0]);
                    if (view.Query.Grouping.Count > 1 && !string.IsNullOrEmpty(view.Query.Grouping[1].Grouping) && view.Query.Grouping[1].Grouping != "NoGrouping" && view.Query.Grouping[1].Grouping != "ParentItem_NoGrouping")
                    {
                        grouping.Add(view.Query.Grouping[1]);
                    }
                }
            }   
            if (view.Query.Sort != null && view.Query.Sort.Count > 0)
            {
                // Only the first sort field is used; SortOrder is taken from the view even when it
                // has no sort field.
                sortField = view.Query.Sort[0];
            }
            sortOrder = view.Query.SortOrder;

            Log.Debug("Finished getting view, columns: " + string.Join(",", columns.Select(column => column.FieldID != -1 ? column.FieldID.ToString() : column.Name)));
            // A comma list such as 4,,7 becomes [4, 7]; a non-numeric piece makes Int64.Parse
            // throw.
            var itemsToReport = FilterItemsIDs.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(id => Int64.Parse(id)).ToArray();
            MemoryStream ms;
            // No filter exports the whole view through the view overload. A filter exports just
            // those IDs, which does not pass the view ID or showViewID.
            if (itemsToReport.Length == 0)
            {
                ms = ExportReport(reportName, principalID, delegateID, view, columns, fieldProperties, grouping, sortField, sortOrder, new ReportDesign(view.Query.PageOrientation, view.Query.LimitUpdates, view.Query.LimitComments), format, useDelegateSettings, viewID: entityID, showViewID: writeReportID, throwExceptionIfReportIsEmpty: throwExceptionIfReportIsEmpty);
            }
            else
            {
                ms = ExportReport(reportName, principalID, delegateID, itemsToReport, columns, fieldProperties, grouping, sortField, sortOrder, new ReportDesign(view.Query.PageOrientation, view.Query.LimitUpdates, view.Query.LimitComments), format, useDelegateSettings, groupID: groupID);
            }

            Log.Debug("Done creating file");

            res = ms.ToArray();
            Log.Debug("Exiting CreateViewReport");
            return res;
        }
        
        /// <summary>
        /// For a view, finds each recipient of the matching documents, or of FilterItemsIDs when
        /// given. Each recipient gets a file holding only their documents, rendered with full field
        /// access and the recipient as delegate. It can add CC addresses from a user field of those
        /// documents. A recipient without an email address makes the method throw, and the
        /// recipients after it get nothing.
        /// </summary>
        private void SendViewReportToTaskRecipients(long principalID, long delegateID, long entityID, ExportFormat format,
            string sendReportToTaskRecipientsType = "TO", bool addDelegateAsCC = false, string subject = "", string precedentText = null, string FilterItemsIDs = "", string ReportCCRecipientsType = "",
            List<byte[]> attachments = null, List<string> attachmentsNames = null, long groupID = -1)
        {
            Log.Debug("Entering SendViewReportToTaskRecipients, principalID: " + principalID + ", delegateID: " + delegateID + ", entityID: " + entityID + ", format: " + format);
            List<ColumnItem> columns = new List<ColumnItem>();
            List<FieldProperties> fieldProperties = new List<FieldProperties>();

            Log.Debug("Getting view " + entityID);
            var view = DashboardModal.Modal.GetView(delegateID, entityID);
            // An inactive view or a negative ID ends the method silently after logging.
            if (!view.Active || view.ViewID < 0)
            {
                Log.Error(Common.Resources.Strings.View + " " + entityID + " " + Common.Resources.Strings.IsDisabled);
                return;
            }
            view.Query.DateRange.RecalcDates();
            // Unlike CreateViewReport, this uses the view's own column list, so the ID column is
            // inserted into the view object's list.
            columns = view.Columns;
            columns.Insert(0, new ColumnItem(-1, "ID"));

            var grouping = new List<GroupingItem>() { new GroupingItem(false, "NoGrouping") };
            string sortField = "NoSort";
            int sortOrder = -1;
            if (view.Query.FieldsProperties != null)
            {
                fieldProperties = view.Query.FieldsProperties;
            }
            if (view.Query.Grouping != null && view.Query.Grouping.Count > 0)
            {
                if (!string.IsNullOrEmpty(view.Query.Grouping[0].Grouping) && view.Query.Grouping[0].Grouping != "NoGrouping" && view.Query.Grouping[0].Grouping != "ParentItem_NoGrouping")
                {
                    grouping = new List<GroupingItem>();
                    grouping.Add(view.Query.Grouping[0]);
                    if (view.Query.Grouping.Count > 1 && !string.IsNullOrEmpty(view.Query.Grouping[1].Grouping) && view.Query.Grouping[1].Grouping != "NoGrouping" && view.Query.Grouping[1].Grouping != "ParentItem_NoGrouping")
                    {
                        grouping.Add(view.Query.Grouping[1]);
                    }
                } 
            }   
            if (view.Query.Sort != null && view.Query.Sort.Count > 0)
            {
                sortField = view.Query.Sort[0];
            }
            sortOrder = view.Query.SortOrder;

            Log.Debug("Finished getting view, columns: " + string.Join(",", columns.Select(column => column.FieldID != -1 ? column.FieldID.ToString() : column.Name)));

            Log.Debug("Getting items according to view");
            // The view's rows for the principal and delegate, with groupID passed through.
            var items = DashboardModal.Modal.GetGridData(principalID, delegateID, view, -1, false, groupID);
            Log.Debug("SendViewReportToTaskRecipients - GetGridData finisehd, replacing illegal characters");
            // Characters the exporters can't handle are replaced before any file is built.
            items.ForEach(i => i.ReplaceIllegalCharacters());
            Log.Debug("SendViewReportToTaskRecipients - Finisehd replacing illegal characters");
            // By default the recipients come from every document the view returned; a non-empty
            // FilterItemsIDs replaces that list.
            string FilterDocIDs = string.Join(",", items.ConvertAll(i=>i.DocID));

            if (FilterItemsIDs != "")
            {
                FilterDocIDs = FilterItemsIDs;
            }
            Log.Debug("Finished getting items: " + FilterDocIDs);

            var recipientsDic = GetDocRecipients(FilterDocIDs, sendReportToTaskRecipientsType);
            PrincipalItem users = DashboardModal.Modal.GetPrincipal(principalID);
            Log.Debug("Sending Report to tasks' recipients: " + string.Join(",", recipientsDic.Keys.ToArray()));
            foreach (long userID in recipientsDic.Keys)
            {
                long[] items1 = recipientsDic[userID].ToArray();
                Log.Debug("Creating file for user: " + userID);
                var userDelegate = UsersLogic.GetFullPrincipal(userID);
                // An empty address throws instead of skipping, so recipients later in the map get
                // no mail.
                if (string.IsNullOrEmpty(userDelegate.Email))
                {
                    Log.Error("SendReportByMail failed sending view with empty to for principalID " + userID);
                    throw new Exception("Failed sending view " + view.ViewID + " to principal " + userID);
                }

                var reportName = view.Name;

                // The report name is localized per recipient from the view's language map, as in
                // CreateViewReport.
                if (!string.IsNullOrEmpty(view.Lang) && view.Lang.Length > 10)
                {
                    reportName = view.Lang.Replace("”", "\"");
                    reportName = ((dynamic)fastJSON.JSON.ToObject<object>(reportName))[userDelegate.Lang];
                }

                string reportSubject = reportName + " - " + (userDelegate.Lang == "he-IL" ? "דו”ח אישי" : "personal report");

                // Permissions are ignored and the recipient takes the delegate position, so the
                // file shows the recipient's documents with every template field.
                var ms = ExportReport(reportSubject, principalID, userID, items1, new List<ColumnItem>(columns), fieldProperties, grouping, sortField, sortOrder,
                    new ReportDesign(view.Query.PageOrientation, view.Query.LimitUpdates, view.Query.LimitComments), format, true, entityID, ignorePermisson: true);
                Log.Debug("Done creating file");
                var byteArray = ms.ToArray();

                Log.Debug("Sending report to user: " + userID);
                // CC starts with the principal's address when addDelegateAsCC is set.
                var ccs = addDelegateAsCC ? new List<string> { users.Email } : new List<string>();
                // A CC type such as 12 queries user field 12 of these documents, through the
                // Users_ form of GetDocRecipients, and CCs every user found.
                if (!string.IsNullOrEmpty(ReportCCRecipientsType))
                {
                    var viewReportRecipientsDic = GetDocRecipients(string.Join(",", items1), "Users_" + ReportCCRecipientsType);
                    foreach (var viewReportRecipients in viewReportRecipientsDic.Keys)
                    {
                        // Skips the principal only when their address is already in the CC list;
                        // missing users or addresses are skipped.
                        if (viewReportRecipients != principalID || !addDelegateAsCC)
                        {
                            var userPrincipal = UsersLogic.GetFullPrincipal(viewReportRecipients);
                            if (userPrincipal != null && userPrincipal.Email != null)
                            {
                                ccs.Add(userPrincipal.Email);
                            }
                        }
                    }
                }
                SendReportByMail(new List<string>() { userDelegate.Email }, delegateID, entityID, reportSubject, byteArray, format, subject, precedentText, attachments, attachmentsNames, ccs);
            }
            Log.Debug("Exiting SendViewReportToTaskRecipients");
        }

        /// <summary>
        /// Turns principal IDs into addresses and then adds the plain addresses unchanged. Groups
        /// are expanded through their members, recursively, and duplicates are kept.
        /// </summary>
        private List<string> BuildToList(List<long> userIds, List<string> emailsToSend)
        {
            List<string> res = new List<string>();
            foreach (var userId in userIds)
            {
                var recipient = PrincipalCache.GetPrincipal(userId);
                // Principals missing from the cache or with a non-positive entity ID go to the
                // full-principal lookup below.
                if (recipient != null && recipient.EntityID > 0)
                {
                    // A single principal gives its primary address.
                    if (!recipient.IsGroup())
                    {
                        res.Add(recipient.EmailPrimary);
                    }
                    else
                    {
                        // Each member is expanded by a recursive call, so groups inside groups are
                        // followed.
                        var ds = GroupCommands.GetMembers(recipient.EntityID);
                        for (int i = 0; i < ds.IDS.Rows.Count; i++)
                        {
                            long entityId = (long)ds.IDS.Rows[i]["EntityID"];
                            res.AddRange(BuildToList(new List<long> { entityId}, new List<string>() ));
                        }
                    }
                }
                else
                {
                    // adding delegates 
                    var fullPrincipal = UsersLogic.GetFullPrincipal(userId);
                    // The address is added only when the full principal exists and its address is
                    // not empty.
                    if (fullPrincipal != null && !string.IsNullOrEmpty(fullPrincipal.Email))
                    {
                        res.Add(fullPrincipal.Email);
                    }
                }
            }
            // Plain addresses come last and are not checked.
            res.AddRange(emailsToSend);
            return res;
        }

        /// <summary>
        /// Sends one report as a system alert. A null file is logged and skipped. The sender is the
        /// account principal's address, or the default address when that principal is missing. The
        /// body is built from precedentText. Extra attachments are added by index, so
        /// attachmentsNames must be at least as long as attachments.
        /// </summary>
        private void SendReportByMail(List<string> toList, long accountID, long reportID, string reportName, Byte[] output, ExportFormat format, string subject, string precedentText, List<byte[]> attachments, List<string> attachmentsNames, List<string> ccList = null)
        {
            if (output != null)
            {
                var user = DashboardModal.Modal.GetPrincipal(accountID);
                // A missing account principal falls back to the fixed sender constant.
                string from = user != null ? user.Email : DEFAULT_FROM_MAIL;
                string joinedTo = String.Join(",", toList.ToArray());
                Log.Info("Sending report " + reportID + " (" + reportName + ") from " + from + " (created by " + accountID + ") to " + joinedTo + ".");
                string emailBody = "";
                // A he-IL account gets right-to-left HTML; the match ignores case.
                var dir = user?.Lang?.ToLower() == "he-il" ? " dir='rtl'" : "";
                // A null precedentText leaves the body empty; an empty string still produces the
                // empty HTML wrapper.
                if (precedentText != null)
                {
                    emailBody = "<html><body" + dir + ">" + precedentText + "</body></html>";
                }
                // An empty or null subject falls back to the EMAIL_SUBJECT format with the report
                // name.
                AlertDetails alert = new AlertDetails(from, joinedTo, subject != "" && subject != null ? subject : string.Format(EMAIL_SUBJECT, reportName), emailBody);
                if (ccList != null && ccList.Count > 0)
                {
                    alert.CC = string.Join(",", ccList.ToArray());
                }

                // The rendered report is always the first attachment, named from the report name
                // and format.
                AttachmentDetails attachment = new AttachmentDetails(FixReportFileName(reportName, format), output);
                alert.Attachments.Add(attachment);

                if (attachments != null && attachmentsNames != null)
                {
                    // Extra files are paired with names by position and added after the report.
                    for (int i = 0; i < attachments.Count(); i++)
                    {
                        AttachmentDetails att = new AttachmentDetails();
                        att.Data = attachments[i];
                        att.Name = attachmentsNames[i];
                        alert.Attachments.Add(att);
                    }
                }

                GlobalSettings.Logic.AdminLogic.SendSystemAlert(alert);
            }
            else
            {
                Log.Debug("output is null - skipping SendReportByMail");
            }
        }

        /// <summary>
        /// Replaces each character that the runtime reports as invalid in file names with an
        /// underscore, then adds .xlsx for Excel and .pdf for every other format. Q1/Sales in Excel
        /// becomes Q1_Sales.xlsx.
        /// </summary>
        private string FixReportFileName(string fileName, ExportFormat format)
        {
            StringBuilder sb = new StringBuilder(fileName);
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                sb.Replace(c, '_');
            }
            sb.Append(format == ExportFormat.Excel ? ".xlsx" : ".pdf");
            return sb.ToString();
        }

        /// <summary>
        /// Normalizes a comma list by parsing each piece as a long, so 3,,4 becomes 3,4 and a
        /// non-numeric piece throws. Null or empty input is returned as it is.
        /// </summary>
        private static string ToIdList(string ids)
        {
            if (string.IsNullOrEmpty(ids))
            {
                return ids;
            }
            return string.Join(",", ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => long.Parse(id)));
        }

        /// <summary>
        /// Maps each user ID to the document IDs they are a recipient of, for the given documents.
        /// recipientsType picks the source: the default query, the CC query, both merged for
        /// TOAndCC, or for a type containing Users the users stored in custom fields. Documents are
        /// read in descending DocID order, so each user's list follows that order.
        /// </summary>
        private Dictionary<long, List<long>> GetDocRecipients(string ids, string recipientsType)
        {
            // The IDs are normalized before being placed in the IN lists below.
            ids = ToIdList(ids);
            Log.Debug($"Entering GetDocRecipients, ids: {ids}");

            Log.Debug($"Getting recipients for the items retrieved");
            string sql = $"SELECT D.DocID AS id, dbo.GetUserIDS(D.DocID, 2) AS text FROM ABDocs D WHERE D.DocID IN ({ids}) ORDER BY D.DocID DESC";
            // CC uses the function with second argument 3; every other type starts from the query
            // above.
            if (recipientsType == "CC")
            {
                sql = $"SELECT D.DocID AS id, dbo.GetUserIDS(D.DocID, 3) AS text FROM ABDocs D WHERE D.DocID IN ({ids}) ORDER BY D.DocID DESC";
            }
            // For a type such as Users_12,13, the text after the first underscore is parsed into
            // the field ID list 12,13; rows are read from the shared field values, where
            // PrincipalID is 0.
            if (recipientsType.IndexOf("Users") > -1)
            {
                var multiSingleUserFieldID = recipientsType.Split('_')[1];
                var fieldIDs = ToIdList(multiSingleUserFieldID);
                sql = $@"SELECT D.DocID AS id, CF.StringValue AS text 
						FROM ABDocs D 
						inner join ABCustomFields CF on D.DocID= CF.DocID 
						WHERE D.DocID IN ({ids}) and CF.FieldID IN ({fieldIDs}) and CF.PrincipalID = 0
						ORDER BY D.DocID DESC";
            }
            var db = WebModal.Modal.GetDB();
            var res = db.Query<idText>(sql).ToList();

            // Merges CC recipients into the TO rows of the same document; document 101 with TO 5
            // and CC 7 becomes 5,7. Documents with only CC recipients are added as new rows.
            if (recipientsType == "TOAndCC")
            {
                sql = $"SELECT D.DocID AS id, dbo.GetUserIDS(D.DocID, 3) AS text FROM ABDocs D WHERE D.DocID IN ({ids}) ORDER BY D.DocID DESC";
                var ccRes = db.Query<idText>(sql);

                var resDic = new Dictionary<string, idText>();

                foreach (var it in res)
                {
                    resDic[it.id] = it;
                }
                foreach (var c in ccRes)
                {
                    // Empty CC text adds nothing, so such documents keep only their TO recipients.
                    if (!string.IsNullOrEmpty(c.text))
                    {
                        if (resDic.ContainsKey(c.id))
                        {
                            idText t = resDic[c.id];
                            t.text = t.text + "," + c.text;
                        }
                        else
                        {
                            idText res1 = new idText() { id = c.id, text = c.text };
                            res.Add(res1);
                            resDic.Add(res1.id, res1);
                        }
                    }
                }
            }

            Log.Debug("Finished getting recipients");

            // Reverses the mapping: rows (101, "5,7") and (100, "5") give {5: [101, 100], 7:
            // [101]}.
            Dictionary<long, List<long>> dic = new Dictionary<long, List<long>>();

            foreach (var r in res)
            {
                if (!string.IsNullOrEmpty(r.text))
                {
                    var userIds = r.text.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(id => Int64.Parse(id));
                    foreach (var userID in userIds)
                    {
                        if (!dic.ContainsKey(userID))
                        {
                            dic.Add(userID, new List<long>());
                        }
                        // The same document is never listed twice for one user, even when the user
                        // is both TO and CC.
                        if (!dic[userID].Contains(Int64.Parse(r.id)))
                        {
                            dic[userID].Add(Int64.Parse(r.id));
                        }
                    }
                }
            }
            Log.Debug("Exiting GetDocRecipients");
            return dic;
        }

        /// <summary>
        /// Removes the scheduler jobs of this user with the given job name.
        /// </summary>
        public void RemoveScheduledCrossViewReport(long userID, string jobName)
        {
            var reportSchedulerLogic = new ReportSchedulerLogic();
            reportSchedulerLogic.RemoveReportJobs(userID, jobName);
        }
        
        /// <summary>
        /// Stores a scheduled cross-view report job for the thread principal and the delegate. The
        /// per-view condition string and the report itself are kept on the job so they can be run
        /// later.
        /// </summary>
        public void SaveScheduledCrossViewReport(long delegateID, CrossViewReport report, string conditionsByView)
        {
            var principalID = BusinessLogic.PrincipalInfo.GetPrincipal().PrincipalID;
            Log.Debug("Entering SaveScheduledCrossViewReport, principalID: " + principalID + ", delegateID: " + delegateID + ", entityID: " + report.ID);
            var reportSchedulerLogic = new ReportSchedulerLogic();
            var scheduledCrossViewReport = new ScheduledCrossViewReportJob(principalID, delegateID, report.ID);
            scheduledCrossViewReport.ConditionsString = conditionsByView;
            scheduledCrossViewReport.Report = report;
            reportSchedulerLogic.SaveCrossViewReportJob(scheduledCrossViewReport);
            Log.Debug("Exiting SaveScheduledCrossViewReport");
        }
        
        /// <summary>
        /// Builds the cross-view Excel file and mails it to the principal, from the delegate's
        /// address. The report name is used as file name and subject. The empty precedent text
        /// gives an empty HTML body.
        /// </summary>
        public void ExecuteCrossViewReport(long principalID, long delegateID, long reportID, CrossViewReport report, Dictionary<string, List<ConditionBase>> conditions)
        {
            Log.Debug("Entering ExecuteCrossViewReport, principalID: " + principalID + ", delegateID: " + delegateID + ", reportID: " + reportID);
            
            byte[] report1 = null;
            var ms = GenerateCrossViewReport(report, delegateID, conditions);
            Log.Debug("Done creating file");
            report1 = ms.ToArray();
            var user = DashboardModal.Modal.GetPrincipal(principalID);
            SendReportByMail(new List<string>() { user.Email }, delegateID, reportID, report.Name, report1, ExportFormat.Excel, report.Name, "", null, null, new List<string>());
            Log.Debug("Exiting ExecuteCrossViewReport");
        }
        
        /// <summary>
        /// Joins several views into one Excel sheet. Rows of view 0 are roots. Each later view
        /// extends the lines of earlier items whose sub-items it contains, adding its own column
        /// values, and lines left without a child are padded with blanks. Lines are keyed by a
        /// chain of DocIDs joined with underscores and sorted by that key. The sheet can also be
        /// written to a folder and read back into the stream.
        /// </summary>
        private MemoryStream GenerateCrossViewReport(CrossViewReport report, long delegateID, Dictionary<string, List<ConditionBase>> conditionsByView)
        {
            Log.Info("Entering GenerateCrossViewReport, reportID: " + report.ID + ", delegateID: " + delegateID);
            var principal = BusinessLogic.PrincipalInfo.GetPrincipal();
            List<List<string>> itemsStringsInColumns = new List<List<string>>();
            var columns = new List<GridColumn>();
            // All values are rendered with the templates of principal 1 as super admin, regardless
            // of the delegate.
            var templatesFields = TemplateModal.Modal.GetTemplates(new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.SelraNiaSuperAdmin.ToString() }, 1, false);
            
            // exitLinesDic collects finished lines by chain key. The temp dictionaries carry what
            // the previous view registered: sub-item ID to chain keys, chain key to partial line,
            // and chain key to parent chain. subItemsLinesDic and finalSubItemsLinesDic hold
            // partial lines waiting for children. The set records chains that got at least one
            // child.
            Dictionary<string, List<string>> exitLinesDic = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> tempSubItemsLinesDic = new Dictionary<string, List<string>>();
            Dictionary<string, string> subItemsHierarchyDic = new Dictionary<string, string>();
            Dictionary<long, List<string>> tempSubItemsIDsDic = new Dictionary<long, List<string>>();
            Dictionary<string, List<string>> subItemsLinesDic = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> finalSubItemsLinesDic = new Dictionary<string, List<string>>();
            HashSet<string> finalSubItemsHierarchySet = new HashSet<string>();

            // The order of ViewIDs is the chain order; index i also picks connecting field i.
            for (int i = 0; i < report.ViewIDs.Count; i++)
            {

                // Links found in this view are gathered apart from the ones being read, and they
                // become the current ones after the view is done.
                Dictionary<long, List<string>> nextTempSubItemsIDsDic = new Dictionary<long, List<string>>();
                Dictionary<string, List<string>> nextSubItemsLinesDic = new Dictionary<string, List<string>>();
                Dictionary<string, string> nextSubItemsHierarchyDic = new Dictionary<string, string>();
                long viewID = report.ViewIDs[i];                
                Log.Info("GenerateCrossViewReport - Getting view " + viewID);
                var view = DashboardModal.Modal.GetView(delegateID, viewID);
                // Conditions keyed by the view ID as a string replace the stored view conditions,
                // but only when the view already has a conditions list.
                if (view != null && view.Query != null && view.Query.Conditions != null && conditionsByView.ContainsKey(viewID.ToString()))
                {
                    view.Query.Conditions = conditionsByView[viewID.ToString()];
                }
                long connectingField = GetConnectingField(report, i);
                // Header columns are appended before the hidden columns below are added, so header
                // and line values line up.
                columns = AppendViewColumns(view, columns);
                // A connecting-field column or a SubItems column is added only when missing. The
                // returned flags make those added columns stay out of the line values.
                bool viewWasAddedWithConnectingField = AddConnectingFieldToViewColumnsIfNotExists(connectingField, ref view);
                bool viewWasAddedWithSubItems = AddSubItemsToViewColumnsIfNotExists(ref view);
                if (view != null)
                {
                    Log.Info("GenerateCrossViewReport - connecting items from view " + view.ViewID);
                    var items = DashboardModal.Modal.GetGridData(principal.PrincipalID, delegateID, view);
                    items.ForEach(x => x.ReplaceIllegalCharacters());
                    foreach (var item in items)
                    {
                        List<string> itemStrings = null;
                        string hierarchyString = item.DocID.ToString();
                        if (i == 0)
                        {
                            // For the first view each item starts its own line, and its chain key
                            // is just its DocID.
                            itemStrings = GetLineForCrossViewReport(item, delegateID, view.Columns, new List<string>(), viewWasAddedWithConnectingField ? connectingField : -1, viewWasAddedWithSubItems, templatesFields);
                            if (itemStrings != null)
                            {
                                // When later views follow, the item's sub-items and connections
                                // are registered and its line waits for children; in a single-view
                                // report the line is final at once.
                                if (i < report.ViewIDs.Count - 1)
                                {
                                    FillSubItemsDics(item, itemStrings, ref nextTempSubItemsIDsDic, ref nextSubItemsLinesDic, ref nextSubItemsHierarchyDic, connectingField, hierarchyString);
                                    if (!subItemsLinesDic.ContainsKey(hierarchyString))
                                    {
                                        subItemsLinesDic.Add(hierarchyString, itemStrings);
                                    }
                                }
                                else if (!exitLinesDic.ContainsKey(hierarchyString))
                                {
                                    exitLinesDic.Add(hierarchyString, itemStrings);
                                }
                            }
                        }
                        else
                        {
                            // An item of a later view extends one line for each chain key under
                            // which an earlier item listed it as a sub-item. Items nobody listed
                            // produce no line.
                            var stringsToAppend = tempSubItemsIDsDic.ContainsKey(item.DocID) ? tempSubItemsIDsDic[item.DocID] : new List<string>();
                            foreach (string strToAppend in stringsToAppend)
                            {
                                // The parent line is copied so that each child extends its own
                                // copy.
                                var listToAppend = new List<string>(tempSubItemsLinesDic[strToAppend]);
                                itemStrings = GetLineForCrossViewReport(item, delegateID, view.Columns, listToAppend, viewWasAddedWithConnectingField ? connectingField : -1, viewWasAddedWithSubItems, templatesFields);
                                if (subItemsHierarchyDic.ContainsKey(strToAppend))
                                {
                                    // The chain grows by this DocID: parent 10 and child 20 give
                                    // 10_20. The parent chain is then marked as having a child.
                                    hierarchyString = subItemsHierarchyDic[strToAppend] + "_" + item.DocID;
                                    if (!finalSubItemsHierarchySet.Contains(subItemsHierarchyDic[strToAppend]))
                                    {
                                        finalSubItemsHierarchySet.Add(subItemsHierarchyDic[strToAppend]);
                                    }
                                }
                                if (itemStrings != null)
                                {
                                    if (i < report.ViewIDs.Count - 1)
                                    {
                                        FillSubItemsDics(item, itemStrings, ref nextTempSubItemsIDsDic, ref nextSubItemsLinesDic, ref nextSubItemsHierarchyDic, connectingField, hierarchyString);
                                        if (!subItemsLinesDic.ContainsKey(hierarchyString))
                                        {
                                            subItemsLinesDic.Add(hierarchyString, itemStrings);
                                        }
                                    }
                                    else if (!exitLinesDic.ContainsKey(hierarchyString))
                                    {
                                        exitLinesDic.Add(hierarchyString, itemStrings);
                                    }
                                }
                            }
                        }
                    }

                    // The links gathered from this view become the lookup tables for the next
                    // view.
                    tempSubItemsLinesDic = nextSubItemsLinesDic;
                    subItemsHierarchyDic = nextSubItemsHierarchyDic;
                    tempSubItemsIDsDic = nextTempSubItemsIDsDic;

                    // Lines from the previous view that got no child in this view are padded with
                    // one blank per output column of this view and kept under key_-1. The padding
                    // is added to the waiting line in place.
                    foreach (var k in finalSubItemsLinesDic.Keys)
                    {
                        if (!finalSubItemsHierarchySet.Contains(k))
                        {
                            // The suffix _-1 keeps a padded line apart from any real child key;
                            // chain 10 without children becomes 10_-1.
                            string temp = k + "_-1";
                            var resItems = finalSubItemsLinesDic[k];
                            long connectingF = viewWasAddedWithConnectingField ? connectingField : -1;
                            foreach (var c in view.Columns)
                            {
                                if (connectingF <= 0 || c.Type != ColumnEnum.ColumnField || c.FieldID != connectingF)
                                {
                                    if (!viewWasAddedWithSubItems || c.Type != ColumnEnum.ColumnField || c.FieldID != -1 || c.Name != ColumnTextEnum.SubItems.ToString())
                                    {
                                        resItems.Add("");
                                    }
                                }
                            }
                            if (!subItemsLinesDic.ContainsKey(temp))
                            {
                                subItemsLinesDic.Add(temp, resItems);
                            }
                        }
                    }
                    // This view's waiting lines, plus padded orphans, become the candidates that
                    // the next view checks.
                    finalSubItemsLinesDic = subItemsLinesDic;
                    subItemsLinesDic = new Dictionary<string, List<string>>();
                    if (i == report.ViewIDs.Count - 1)
                    {
                        // After the last view, the padded orphans are added to the finished lines;
                        // a duplicate key here makes Add throw.
                        foreach (var it in finalSubItemsLinesDic.Keys)
                        {
                            exitLinesDic.Add(it, finalSubItemsLinesDic[it]);
                        }
                    }
                }
            }
            Log.Debug("GenerateCrossViewReport sorting results");
            // Keys are sorted as strings, not numbers, so 100_5 comes before 9_5.
            var keys = exitLinesDic.Keys.ToList();
            keys.Sort();
            // Row 0 is the header made of every appended column name.
            itemsStringsInColumns.Add(new List<string>());
            foreach (var i in columns)
            {
                itemsStringsInColumns[0].Add(i.name);
            }
            foreach (var d in keys)
            {
                Log.Debug(d);
                itemsStringsInColumns.Add(exitLinesDic[d]);
            }

            List<int> unitePositions = new List<int>();
            // Two column positions are passed to the exporter only when both are set.
            if (report.ParentColumnPosition > -1 && report.ChildColumnPosition > -1)
            {
                unitePositions.Add(report.ParentColumnPosition);
                unitePositions.Add(report.ChildColumnPosition);
            }
            bool onlyOriginalExcel = report.OnlyOriginal;
            Log.Info("GenerateCrossViewReport creating excel for reportID: " + report.ID + " and delegateID: " + delegateID);
            var excel = new BusinessLogic.ExcelExportAspose(delegateID);

            // The CrossViewReportsPath setting is the default folder; a report Url replaces it,
            // with forward slashes turned into backslashes.
            var crossViewReportsPath = SettingsModal.Modal.GetServerSettings("CrossViewReportsPath", "");
            if (!string.IsNullOrEmpty(report.Url))
            {
                crossViewReportsPath = report.Url.Replace("/", "\\");
            }

            try
            {
                if (!string.IsNullOrEmpty(crossViewReportsPath))
                {
                    // A subfolder named after the report is created. If it exists afterwards, the
                    // path becomes a file in it named after the report with a timestamp suffix and
                    // .xlsx.
                    crossViewReportsPath = crossViewReportsPath + "\\" + report.Name;
                    DirectoryInfo d = Directory.CreateDirectory(crossViewReportsPath);
                    if (d.Exists)
                    {
                        crossViewReportsPath = crossViewReportsPath + "\\" + report.Name + "_" + DateTime.Now.ToString("ddMMyyyyHHmm") + ".xlsx";
                    }
                }
            }
            catch (Exception ex)
            {
                // If folder creation throws, the error is logged and the path keeps the value it
                // had at that point.
                Log.Error("Error while saving excel to file, path: " + crossViewReportsPath, ex);
            }
            
            // The exporter gets the path as its last argument, along with the two column positions
            // and the OnlyOriginal flag.
            var ms =  excel.CreateExcel(principal, columns, itemsStringsInColumns, null, report.Name, ExportFormat.Excel, null, true, unitePositions, onlyOriginalExcel, false, crossViewReportsPath);

            if (!string.IsNullOrEmpty(crossViewReportsPath))
            {
                // When a path is set, the file at that path is opened and its bytes are copied
                // into the returned stream, starting at the stream's current position.
                using (FileStream toRead = File.Open(crossViewReportsPath, FileMode.Open))
                {
                    // Read entire file from start
                    toRead.Seek(0, SeekOrigin.Begin);

                    toRead.CopyTo(ms);
                }
            }
           
            Log.Info("Finished GenerateCrossViewReport for reportID: " + report.ID + " and delegateID: " + delegateID);
            return ms;
        }

        /// <summary>
        /// Registers the links that let the next view extend this item's line. Each sub-item gets a
        /// chain key under which it is recorded with a copy of the line and the parent chain. Each
        /// connected item of the connecting field gets a line and parent entry only, keyed by this
        /// DocID and the connected ID.
        /// </summary>
        private void FillSubItemsDics(Item item, List<string> line, ref Dictionary<long, List<string>> tempSubItemsIDsDic, ref Dictionary<string, List<string>> tempSubItemsLinesDic,
            ref Dictionary<string, string> tempSubItemsHierarchyDic, long connectingField, string hierarchyString)
        {
            // The sub-items property is a list of entries split on ||, each split on | with the ID
            // first; 20|A||30|B gives sub-items 20 and 30.
            string subItemDocs = item.GetProperty(ItemPropertiesEnum.SubItems);
            if (!string.IsNullOrEmpty(subItemDocs))
            {
                var subs = subItemDocs.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string sub in subs)
                {
                    var subAttributes = sub.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (subAttributes.Count > 0)
                    {
                        var subId = subAttributes[0];
                        // Entries whose first piece is not a number are skipped.
                        if (Int64.TryParse(subId, out long subId1))
                        {
                            var lineHierarchyString = hierarchyString + "_" + subId1;
                            if (!tempSubItemsIDsDic.ContainsKey(subId1))
                            {
                                tempSubItemsIDsDic[subId1] = new List<string>();
                            }
                            // One sub-item can sit under several parents, so it maps to a list of
                            // chain keys.
                            tempSubItemsIDsDic[subId1].Add(lineHierarchyString);

                            if (!tempSubItemsLinesDic.ContainsKey(lineHierarchyString))
                            {
                                tempSubItemsLinesDic.Add(lineHierarchyString, new List<string>(line));
                            }
                            if (!tempSubItemsHierarchyDic.ContainsKey(lineHierarchyString))
                            {
                                tempSubItemsHierarchyDic.Add(lineHierarchyString, hierarchyString);
                            }
                        }
                    }
                }
            }
            // Connecting-field values are read only when a connecting field is set for this view.
            if (connectingField > 0)
            {
                string connectingFieldTextValue = item.GetCustomFieldValue(connectingField);
                if (!string.IsNullOrEmpty(connectingFieldTextValue))
                {
                    var connects = connectingFieldTextValue.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string connect in connects)
                    {
                        var connectedAttributes = connect.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        // An entry needs at least two pieces, and its last piece is the connected
                        // ID, so Title|55 links to item 55.
                        if (connectedAttributes.Count > 1)
                        {
                            var connectId = connectedAttributes[connectedAttributes.Count - 1];
                            if (Int64.TryParse(connectId, out long connectId1))
                            {
                                // This key is built from the item's own DocID, not from its full
                                // chain, and no sub-item ID entry is added for it.
                                var lineHierarchyString = item.DocID + "_" + connectId1;
                                if (!tempSubItemsLinesDic.ContainsKey(lineHierarchyString))
                                {
                                    tempSubItemsLinesDic.Add(lineHierarchyString, new List<string>(line));
                                }
                                if (!tempSubItemsHierarchyDic.ContainsKey(lineHierarchyString))
                                {
                                    tempSubItemsHierarchyDic.Add(lineHierarchyString, hierarchyString);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a hidden, zero-width SubItems column when the view doesn't have one, so the grid
        /// query returns the sub-items that FillSubItemsDics reads. Returns true only when it added
        /// the column.
        /// </summary>
        private bool AddSubItemsToViewColumnsIfNotExists(ref ViewItem view)
        {
            Log.Debug("Entering AddSubItemsToViewColumnsIfNotExists, viewID: " + view.ViewID);
            bool viewWasAdded = false;
            bool isColumnExists = view.Columns.Exists(c => c.FieldID == -1 && c.Type == ColumnEnum.ColumnField && c.Name == ColumnTextEnum.SubItems.ToString());
            if (!isColumnExists)
            {
                Log.Debug("Adding SubItems column to view");
                viewWasAdded = true;
                view.Columns.Add(new ColumnItem { DataType = 3, FieldID = -1, Name = ColumnTextEnum.SubItems.ToString(), ToOpenItem = false, Type = ColumnEnum.ColumnField, Width = 0 });
            }
            Log.Debug("Exiting AddSubItemsToViewColumnsIfNotExists, viewID: " + view.ViewID);
            return viewWasAdded;
        }

        /// <summary>
        /// When a connecting field is set and the view lacks it, adds it as a hidden, zero-width
        /// column with the field's name and data type. Returns true only when it added the column;
        /// a field ID of 0 or lower adds nothing.
        /// </summary>
        private bool AddConnectingFieldToViewColumnsIfNotExists(long connectingField, ref ViewItem view)
        {
            Log.Debug("Entering AddConnectingFieldToViewColumnsIfNotExists, viewID: " + view.ViewID);
            bool viewWasAdded = false;
            if (connectingField > 0)
            {
                bool columnExist = view.Columns.Exists(c => c.FieldID == connectingField && c.Type == ColumnEnum.ColumnField);
                if (!columnExist)
                {
                    Log.Debug("Adding connecting field " + connectingField + " to view");
                    viewWasAdded = true;
                    var field = TemplateModal.Modal.GetField(connectingField);
                    view.Columns.Add(new ColumnItem { DataType = (int)field.DataType, FieldID = connectingField, Name = field.Name, ToOpenItem = false, Type = ColumnEnum.ColumnField, Width = 0 });
                }
            }
            Log.Debug("Exiting AddConnectingFieldToViewColumnsIfNotExists, viewID: " + view.ViewID);
            return viewWasAdded;
        }

        /// <summary>
        /// Adds one header column per view column and returns the same list. Custom fields (FieldID
        /// above -1) use their ID as key and their own name. Built-in columns use their name as key
        /// and a resource lookup for the title, which is null when the resource is missing.
        /// </summary>
        private List<GridColumn> AppendViewColumns(ViewItem view, List<GridColumn> columns)
        {
            foreach (var col in view.Columns)
            {
                columns.Add(new GridColumn() { id = col.FieldID > -1 ? col.FieldID.ToString() : col.Name, name = col.FieldID > -1 ? col.Name : Common.Resources.Strings.ResourceManager.GetString(col.Name), field = col.FieldID > -1 ? col.FieldID.ToString() : col.Name, DataType = col.DataType, width = col.Width });
            }
            return columns;
        }

        /// <summary>
        /// Returns the connecting field for view position index, or -1 when the report lists fewer
        /// fields.
        /// </summary>
        private long GetConnectingField(CrossViewReport report, int index)
        {
            long connectingField = -1;
            if (index < report.ConnectingFieldIDs.Count)
            {
                connectingField = report.ConnectingFieldIDs[index];
            }
            return connectingField;
        }

        /// <summary>
        /// Appends one rendered value per view column to listToAppend and returns that same list.
        /// The connecting field is skipped when fieldIDToIgnore is above 0. The SubItems column is
        /// skipped when ignoreSubItemsColumn is set, so only the view's own columns add values.
        /// </summary>
        private List<string> GetLineForCrossViewReport(Item item, long delegateID, List<ColumnItem> columns, List<string> listToAppend, long fieldIDToIgnore, bool ignoreSubItemsColumn, TemplatesFields templates)
        {
            foreach (var column in columns)
            {
                if (fieldIDToIgnore <= 0 || column.Type != ColumnEnum.ColumnField || column.FieldID != fieldIDToIgnore)
                {
                    if (!ignoreSubItemsColumn || column.Type != ColumnEnum.ColumnField || column.FieldID != -1 || column.Name != ColumnTextEnum.SubItems.ToString())
                    {
                        var itemString = CrossViewReportHelper.Instance.GetValue(item, delegateID, column, templates);
                        listToAppend.Add(itemString);
                    }
                }
            }
            return listToAppend;
        }

        /// <summary>
        /// Builds the statistical sheet. Header cells come from the fixed columns. The three ID
        /// lists are passed as comma strings to the GetStatisticalReportData stored procedure, and
        /// each result row becomes 32 cells with borders after each column group. A failed query is
        /// logged and the sheet keeps only its header.
        /// </summary>
        public MemoryStream GenerateStatisticalReport(CrossViewReport report, long delegateID, List<long> unitsLookupIDs, List<long> field754IDs, List<long> field690IDs)
        {
            Log.DebugFormat("Entering GenerateCrossViewReport, reportID: {0}, delegateID: {1}", report.ID, delegateID);
            var principal = BusinessLogic.PrincipalInfo.GetPrincipal();
            List<List<ItemForOldExcelLogic>> itemsStringsInColumns = new List<List<ItemForOldExcelLogic>>();
            var columns = new List<GridColumn>();
            FillStatisticalColumns(columns);
            
            itemsStringsInColumns.Add(new List<ItemForOldExcelLogic>());
            // Column indexes that close a group get a border: 7 ends the first 8 text columns, 19
            // the next 12 count columns, 26 the seventh of the last 12 counts, and 31 the final
            // column.
            var headerBorders = new HashSet<int> { 7, 19, 26, 31 };
            for (int j = 0; j < columns.Count; j++)
            {
                var column = columns[j];
                itemsStringsInColumns[0].Add(new ItemForOldExcelLogic(column.name, headerBorders.Contains(j)));
            }
            try
            {
                // Each list becomes a comma string, so [3, 4] is passed as 3,4; an empty list
                // gives an empty string.
                var par = new
                {
                    UnitsLookupIDs = string.Join(",", unitsLookupIDs.ToArray()),
                    Field754IDs = string.Join(",", field754IDs.ToArray()),
                    Field690IDs = string.Join(",", field690IDs.ToArray())
                };

                var conn = GetConn();
                // Runs the stored procedure with Dapper, which opens the closed connection for the
                // call. 600000 is passed in the command-timeout position, which Dapper reads as
                // seconds.
                var res = conn.Query<StatisticReport>("GetStatisticalReportData", par, null, true, 600000, CommandType.StoredProcedure).ToList();

                foreach (var item in res)
                {
                    // Cells follow header order. The booleans at Ziut, T, AA and AF sit at indexes
                    // 7, 19, 26 and 31, matching headerBorders. A null text value becomes empty,
                    // except Ziut, which falls back to a fixed literal.
                    itemsStringsInColumns.Add(new List<ItemForOldExcelLogic>()
                    {
                        new ItemForOldExcelLogic(item.ReperentAhifa ?? ""),
                        new ItemForOldExcelLogic(item.Unit ?? ""),
                        new ItemForOldExcelLogic(item.ShortUnit ?? ""),
                        new ItemForOldExcelLogic(item.RegulationType ?? ""),
                        new ItemForOldExcelLogic(item.RegulationName ?? ""),
                        new ItemForOldExcelLogic(item.RegulationIdentity ?? ""),
                        new ItemForOldExcelLogic(item.RegulationRating ?? ""),
                        new ItemForOldExcelLogic(item.Ziut ?? "לא", true),
                        new ItemForOldExcelLogic(item.I.ToString()),
                        new ItemForOldExcelLogic(item.J.ToString()),
                        new ItemForOldExcelLogic(item.K.ToString()),
                        new ItemForOldExcelLogic(item.L.ToString()),
                        new ItemForOldExcelLogic(item.M.ToString()),
                        new ItemForOldExcelLogic(item.N.ToString()),
                        new ItemForOldExcelLogic(item.O.ToString()),
                        new ItemForOldExcelLogic(item.P.ToString()),
                        new ItemForOldExcelLogic(item.Q.ToString()),
                        new ItemForOldExcelLogic(item.R.ToString()),
                        new ItemForOldExcelLogic(item.S.ToString()),
                        new ItemForOldExcelLogic(item.T.ToString(), true),
                        new ItemForOldExcelLogic(item.U.ToString()),
                        new ItemForOldExcelLogic(item.V.ToString()),
                        new ItemForOldExcelLogic(item.W.ToString()),
                        new ItemForOldExcelLogic(item.X.ToString()),
                        new ItemForOldExcelLogic(item.Y.ToString()),
                        new ItemForOldExcelLogic(item.Z.ToString()),
                        new ItemForOldExcelLogic(item.AA.ToString(), true),
                        new ItemForOldExcelLogic(item.AB.ToString()),
                        new ItemForOldExcelLogic(item.AC.ToString()),
                        new ItemForOldExcelLogic(item.AD.ToString()),
                        new ItemForOldExcelLogic(item.AE.ToString()),
                        new ItemForOldExcelLogic(item.AF.ToString(), true)
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error("GenerateCrossViewReport failed!", ex);
            }
            
            Log.Debug("GenerateCrossViewReport creating excel");
            // Uses ExcelExport, whose cell type carries the border flags, not the Aspose exporter
            // used for cross-view sheets.
            var excel = new BusinessLogic.ExcelExport(delegateID);
            var ms = excel.CreateExcel(principal, columns, itemsStringsInColumns, null, report.Name, ExportFormat.Excel);
            Log.Debug("Exiting GenerateCrossViewReport");
            return ms;
        }

        /// <summary>
        /// Makes a new, unopened connection from the connection string in the Databases settings
        /// object.
        /// </summary>
        private SqlConnection GetConn()
        {
            var cs = new Databases();
            var conn = new SqlConnection(cs.SelraNia);
            return conn;
        }

        /// <summary>
        /// Adds the 32 fixed header columns in the order the row cells use: 8 text columns of
        /// DataType 4, then 24 count columns of DataType 3 and width 10.
        /// </summary>
        private void FillStatisticalColumns(List<GridColumn> columns)
        {
            var name = "רפרנט אכיפה";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 4, width = 17 });
            name = "יחידה ארגונית";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 4, width = 17 });
            name = "יחידה מקוצרת";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 4, width = 17 });
            name = "סוג רגולציה";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 4, width = 17 });
            name = "שם רגולציה";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 4, width = 23 });
            name = "זיהוי רגולציה";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 4, width = 17 });
            name = "דרוג רגולציה";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 4, width = 13 });
            name = "ציות/אכיפה";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 4, width = 10 });

            // Most count titles start with U+200F, the right-to-left mark, which sets the text
            // direction of the cell.
            name = "\u200Fהוראות בתוקף";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות אופרטיביות";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות שטרם החלה בדיקתן";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות בטיפול";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות עם פערים";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות תקינות לאחר טיפול";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות עם פערים שהוחלט לא לטפל";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות עם פערים זניחים";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות ללא פערים";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות המטופלות ברגולציה אחרת";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fיתר ההוראות";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות שהסתיימה בדיקתן";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });

            name = "\u200Fסך הכל בקרות מפתח כולל מיובאות מסוקס";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "סך הכל \u200Fבקרות מפתח מקוריות";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fבקרות קיימות עם פערים (ללא נהלים)";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fפער ביחס לנהלים (קיימות ומומלצות)";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fבקרות קיימות ללא פערים";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fבקרות מומלצות (ללא נהלים)";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fהוראות ללא בקרות מפתח";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fטרם נבדק - בקרות קיימות";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fטרם נבדק - בקרות מומלצות";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fבקרות מפתח תקינות";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fבקרות מפתח לא תקינות";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
            name = "\u200Fבקרות מפתח לא ישימות";
            columns.Add(new GridColumn() { id = name, name = name, field = name, DataType = 3, width = 10 });
        }
    }
}
