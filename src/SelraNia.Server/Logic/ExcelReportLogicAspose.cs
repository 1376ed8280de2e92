/*
 * Builds an xlsx export of work items with Aspose.Cells, starting from a fresh workbook, a
 * per-view template stored in the database, or a previously exported file. CreateExcel drives the
 * work: it gets the workbook, writes a hidden key row and a header row, and calls WriteInfo to
 * fill the hidden Info sheet with report metadata and named lookup lists. It then writes grouping,
 * item, footer and blank rows. WriteLine picks a formatter delegate per cell from three
 * dictionaries filled by InitFormatters. Formatters queue data validations in Validations and
 * CellValidations, which CreateExcel applies last; their list formulas point at the Info sheet's
 * named ranges.
 */
using Aspose.Cells;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Data.Dashboard;
using Captions = SelraNia.Shared.Resources.Captions;
using ReportCaptions = SelraNia.Shared.Resources.Lists.ReportCaptions;
using PriorityEnum = SelraNia.Shared.Resources.Enums.PriorityEnum;
using StatusEnum = SelraNia.Shared.Resources.Enums.StatusEnum;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SelraNia.Common.Types;
using SelraNia.Common.Excel;
using System.Web;
using SelraNia.Server.Common.Resources;
using SelraNia.Common.Entities;
using LookupValue = SelraNia.Shared.Web.Common.Entities.Templates.LookupValue;
using UserStatus = SelraNia.Shared.Web.Common.Entities.UserStatus;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Members used here but not declared in this file, such as Principal, Delegate, OldFile,
    /// ColumnsDic, ResponseFieldsDic, FieldsPropertiesDic, MAX_CHAR_LENGTH, tempFilePath and the
    /// grouping and sorting helpers, come from BaseReportLogic. State such as DataSheet and the
    /// queued validations lives on the instance and is filled during CreateExcel.
    /// </summary>
    public class ExcelReportLogicAspose : BaseReportLogic
    {
        /// <summary>
        /// Pending settings for one Excel data validation. Formatters create these while rows are
        /// written, before the final row count is known; CreateExcel turns them into sheet
        /// validations after the last row.
        /// </summary>
        private class InnerValidation
        {
            public int Column { get; set; }
            /// <summary>
            /// For list validations this is either "=" plus a workbook name defined on the Info
            /// sheet, such as "=FieldPriority", or a comma-separated literal list such as the Yes
            /// and No captions; date and decimal validations leave it null.
            /// </summary>
            public string Formula { get; set; }
            public ValidationType Type { get; set; }
            public bool InCellDropDown { get; set; }
            public InnerValidation()
            {

            }

        }

        /// <summary>
        /// Column-wide validations keyed by sheet column index. Formatters add an entry only when
        /// the column has none yet, so the first row that reaches a column decides its settings,
        /// and CreateExcel stretches each entry from row 3 to the last written row.
        /// </summary>
        private Dictionary<int, InnerValidation> Validations = new Dictionary<int, InnerValidation>();
        /// <summary>
        /// Single-cell validations keyed by cell name, such as "G7". LOOKUPFormatter moves a
        /// dependent lookup here because its formula names this row's parent cell and so differs
        /// from row to row.
        /// </summary>
        private Dictionary<string, InnerValidation> CellValidations = new Dictionary<string, InnerValidation>();

        /// <summary>
        /// Formatters for custom-field columns (FieldID above zero), chosen by the column's
        /// FieldDataTypeEnum value.
        /// </summary>
        private Dictionary<FieldDataTypeEnum, GetFormat> CustomFormatDic;

        /// <summary>
        /// Formatters for system columns, chosen by ColumnItem.Name; a column matching no key keeps
        /// the empty string WriteLine put in it.
        /// </summary>
        private Dictionary<string, GetFormat> FormatDic { get; set; }

        /// <summary>
        /// Formatters for parent-item columns. HandleParentField looks keys up by the data type's
        /// enum name for custom fields and by column name for system fields, so both kinds of key
        /// share this dictionary.
        /// </summary>
        private Dictionary<string, GetFormat> ParentFormatDic { get; set; }

        /// <summary>
        /// HTML colour string for header fills and editable cells, read from the
        /// ExcelEditableCellsBackground server setting with "#e6e6e6" as default;
        /// ColorTranslator.FromHtml parses it wherever it is applied.
        /// </summary>
        private string BackGroundColor;
        /// <summary>
        /// Set by CreateExcelWorkbook or GetWorkbook. The header loop, WriteLine and the grouping
        /// and footer writers use this field, so a workbook has to be obtained before any of them
        /// run.
        /// </summary>
        private Worksheet DataSheet;

        /// <summary>
        /// Hidden sheet for report metadata and lookup lists. It stays null for a new workbook when
        /// IsLicenseExcel is false, and WriteInfo then builds the metadata object but writes
        /// nothing.
        /// </summary>
        private Worksheet InfoSheet;

        /// <summary>
        /// Hyperlink cap: formatters add a link only while the sheet holds fewer than this many,
        /// and write a plain value afterwards.
        /// </summary>
        private readonly int MAX_Hyperlinks_LENGTH = 65530;

        /// <summary>
        /// When true, WriteLine stores each row's JSON in the ExcelItemOld shape from ExportHelper
        /// instead of serialising Item directly.
        /// </summary>
        private bool CompatibilityMode;

        /// <summary>
        /// Signature shared by all formatters. line is the absolute sheet row (WriteLine passes
        /// line + rowAdd), which response-field formatters use to write the extra cell to the right
        /// of their column.
        /// </summary>
        private delegate void GetFormat(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column);

        /// <summary>
        /// Passes all arguments to BaseReportLogic, then builds the formatter dictionaries and
        /// reads the two server settings this class uses.
        /// </summary>
        public ExcelReportLogicAspose(long delegateID, PrincipalItem principal,
            TemplatesFields templatesFieldsFields, bool useDateTime,
            List<GroupingItem> groupingField, string sortField,
            int sortOrder, ReportDesign design, byte[] oldFile = null, string baseUrl = "", int numberOfNewLines = 5, PrincipalItem delegateItem = null)
            : base(delegateID, principal, templatesFieldsFields, useDateTime, groupingField, sortField, sortOrder, design, oldFile, baseUrl, numberOfNewLines, delegateItem)
        {
            // InitFormatters fills each dictionary only when it is null, so calling it here once
            // per instance is enough.
            InitFormatters();

            BackGroundColor = SettingsModal.Modal.GetServerSettings("ExcelEditableCellsBackground", "#e6e6e6");
            // CompatibilityMode defaults to false when the setting is absent.
            CompatibilityMode = SettingsModal.Modal.GetServerSettings("CompatibilityMode", false);
        }

        /// <summary>
        /// Creates the workbook for a new export, with sheets named "Data" and, when
        /// IsLicenseExcel, "Info". A positive viewID first tries the stored export template; a null
        /// template result falls back to an empty workbook whose first sheet is renamed "Data".
        /// Example: a licensed export with viewID 0 gives a new workbook with Data, then Info
        /// added.
        /// </summary>
        public Workbook CreateExcelWorkbook(int columnsCount, long viewID)
        {
            Workbook workbook = null;

            string[] sheets = new string[] { "Data", "Info" };
            if (!IsLicenseExcel)
            {
                sheets = new string[] { "Data" };
            }

            if (viewID > 0)
            {
                // GetExportTemplateWorkbook returns null both when no template matches and when
                // loading fails, so either case reaches the fallback below.
                workbook = GetExportTemplateWorkbook(viewID, sheets);
            }

            if (workbook == null)
            {
                workbook = new Workbook();
                workbook.Worksheets[0].Name = sheets[0];
            }

            // The template path removes any Info sheet and adds only Data, so Info is added here
            // for both paths.
            if (sheets.Length > 1)
            {
                workbook.Worksheets.Add(sheets[1]);
            }

            // Looked up by name because a template workbook keeps its own other sheets, so Data
            // need not sit at index 0.
            DataSheet = workbook.Worksheets["Data"];
            InfoSheet = IsLicenseExcel ? workbook.Worksheets["Info"] : null;
            // Width 15 acts as a marker: SubjectFormatter, DescriptionFormatter and the activity
            // formatters widen a column to 75 only while its width is still exactly 15, so
            // changing this value changes that behaviour.
            DataSheet.Cells.StandardWidth = 15;
            return workbook;
        }

        /// <summary>
        /// Loads the export template attached to a view for the caller's interface language and
        /// prepares it to receive the export. Sheets named like the export sheets are dropped, a
        /// fresh empty Data sheet is added and made active, and the template's other sheets stay in
        /// the workbook. Any exception is logged and turns into a null result, which the caller
        /// treats as no template.
        /// </summary>
        private Workbook GetExportTemplateWorkbook(long viewID, string[] sheets)
        {
            Log.ServerLog.Debug("Entering GetExportTemplateWorkbook");
            Workbook workbook = null;
            try
            {
                // The language is the delegate's when the export runs on behalf of a delegate,
                // otherwise the principal's; it must equal ET.Interface for a template to be
                // found.
                var parameters = new { ViewID = viewID, Interface = (Delegate != null) ? Delegate.Lang : Principal.Lang };

                NPoco.Database db = WebModal.Modal.GetDB(false);
                // TOP 1 limits the result to one template; FirstOrDefault returns null when the
                // join finds no attachment for this view and language.
                var exportTemplate = db.FirstOrDefault<ExportTemplate>("SELECT TOP 1 A.AttachID, A.Name, A.AttachType, A.BinaryData, ET.ViewID, NULL AS Url, ET.Interface " +
                                                                                "FROM ABAttachments A " +
                                                                                "INNER JOIN ABExportTemplates ET ON ET.AttachID = A.AttachID AND ET.ViewID = @ViewID AND ET.Interface = @Interface " +
                                                                                "WHERE A.AttachType = 11", parameters);

                if (exportTemplate == null)
                {
                    Log.ServerLog.Info("GetExportTemplateWorkbook not fount a match file");
                    return workbook;
                }

                var template = new MemoryStream(exportTemplate.BinaryData);

                workbook = new Workbook(template);
                // Removing the template's own Data sheet before adding an empty one keeps template
                // content out of the exported data area.
                workbook.Worksheets.RemoveAt(sheets[0]);

                if (sheets.Length > 1)
                {
                    workbook.Worksheets.RemoveAt(sheets[1]);
                }

                Worksheet sheet = workbook.Worksheets.Add(sheets[0]);
                // Making the new Data sheet active opens the file on the exported rows rather than
                // on a template sheet.
                workbook.Worksheets.ActiveSheetIndex = workbook.Worksheets.IndexOf(sheet);

            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("GetExportTemplateWorkbook failed!! create empty file", ex);
                workbook = null;
            }

            Log.ServerLog.Debug("Exiting GetExportTemplateWorkbook");
            return workbook;
        }

        /// <summary>
        /// Returns the workbook to write into. With a non-empty OldFile and an Excel licence the
        /// previous export is reopened and its data block cleared so rows are rewritten in place;
        /// otherwise, or when both attempts to open the old file fail, a new workbook comes from
        /// CreateExcelWorkbook.
        /// </summary>
        public Workbook GetWorkbook(int columnsCount, long viewID)
        {
            Workbook workbook = null;

            if ((OldFile != null) && (OldFile.Length > 0) && IsLicenseExcel)
            {
                Stream stream = new MemoryStream(OldFile);

                try
                {
                    try
                    {

                        workbook = new Workbook(stream);
                        DataSheet = workbook.Worksheets["Data"];
                        InfoSheet = workbook.Worksheets["Info"];

                        // Loops backwards so RemoveAt does not shift indices still to be visited;
                        // formatters add fresh links for the rewritten rows, and the
                        // MAX_Hyperlinks_LENGTH cap then counts only those.
                        for (int i = DataSheet.Hyperlinks.Count - 1; i >= 0; i--)
                        {
                            DataSheet.Hyperlinks.RemoveAt(i);

                        }

                        // Info!A1 holds the ReportInfo JSON written by WriteInfo during the
                        // previous export; its Rows and Cols decide how much of the data area is
                        // cleared.
                        string info = (InfoSheet.Cells[0, 0].Value != null) ? InfoSheet.Cells[0, 0].Value.ToString() : "";
                        if (!string.IsNullOrWhiteSpace(info))
                        {
                            ReportInfo repoInfo = JSONHelper.ToObject<ReportInfo>(info);
                            if (repoInfo != null)
                            {
                                // Clearing starts at row 1, column 1, which keeps hidden key row 0
                                // and JSON column 0. Example: stored Rows 20 and Cols 12 give
                                // ClearRange(1, 1, 30, 11), that is rows 1 to 30 and columns 1 to
                                // 11; a stored Cols of 1 or less clears nothing.
                                int rows = (int)repoInfo.Rows + 10;
                                int cols = (int)repoInfo.Cols - 1;
                                if (rows > 0 && cols > 0)
                                {
                                    DataSheet.Cells.ClearRange(1, 1, rows, cols);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // try to convert xlsx
                        FilesModal fm = FilesModal.Modal;
                        // Second attempt: reload the bytes, save them as xlsx to a temporary path
                        // and open that file. The path goes into tempFilePath so CreateExcel can
                        // delete it after saving the export.
                        stream = new MemoryStream(OldFile);
                        Workbook workbook2 = new Workbook(stream);
                        tempFilePath = Path.GetTempFileName() + ".xlsx";
                        workbook2.Save(tempFilePath, SaveFormat.Xlsx);

                        workbook = new Workbook(tempFilePath);
                        DataSheet = workbook.Worksheets["Data"];
                        InfoSheet = workbook.Worksheets["Info"];

                        // Same hyperlink removal and range clearing as the first attempt, applied
                        // to the converted workbook.
                        for (int i = DataSheet.Hyperlinks.Count - 1; i >= 0; i--)
                        {
                            DataSheet.Hyperlinks.RemoveAt(i);

                        }

                        string info = (InfoSheet.Cells[0, 0].Value != null) ? InfoSheet.Cells[0, 0].Value.ToString() : "";
                        if (!string.IsNullOrWhiteSpace(info))
                        {
                            ReportInfo repoInfo = JSONHelper.ToObject<ReportInfo>(info);
                            if (repoInfo != null)
                            {
                                int rows = (int)repoInfo.Rows + 10;
                                int cols = (int)repoInfo.Cols - 1;
                                if (rows > 0 && cols > 0)
                                {
                                    DataSheet.Cells.ClearRange(1, 1, rows, cols);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when the conversion attempt also throws; the export continues on a
                    // new workbook instead of failing.
                    Log.ServerLog.Warn("Error opening existing file we will create a new file", ex);
                    workbook = CreateExcelWorkbook(columnsCount, viewID);
                }
            }
            else
            {
                workbook = CreateExcelWorkbook(columnsCount, viewID);
            }

            return workbook;
        }

        /// <summary>
        /// Entry point that builds the whole export and returns it as a stream. The columns list is
        /// changed in place (DocID removed; Comment, UpdateStatus and, for some roles, one more
        /// column added), so the caller sees those changes. The workbook is saved into the stream
        /// only when format is ExportFormat.Excel. Any exception is logged and the stream is
        /// returned as it stands.
        /// </summary>
        public MemoryStream CreateExcel(string reportTitle, List<ColumnItem> columns, List<FieldProperties> fieldsProperties, List<Item> items, string imageBase64 = "",
            ExportFormat format = ExportFormat.Excel, long viewID = 0, string additionalInfo = "", bool showViewID = false)
        {
            // isPdf is read by SetCellStyle to skip AutoFitRow and is passed on to WriteLine.
            isPdf = format != ExportFormat.Excel;
            Log.ServerLog.Info("CreateExcel Columns:" + JSONHelper.ToJSONReadOnly(columns, true));
            MemoryStream excel = new MemoryStream();
            try
            {
                // The whole build runs under syncLock; inside it the method changes instance state
                // and the current thread's UI culture.
                lock (syncLock)
                {
                    //remove DocID from column , already added in first column.
                    int index = columns.FindIndex(i => i.Name == "DocID" && i.Type == ColumnEnum.DataField);
                    if (index != -1)
                    {
                        columns.RemoveAt(index);
                    }

                    // Indexes columns by FieldID for LOOKUPFormatter, which checks whether a
                    // lookup's parent field is exported. System columns share FieldID -1, so that
                    // key ends up holding the last of them.
                    columns.ForEach(i => ColumnsDic[i.FieldID] = i);

                    FixParentFieldOrder(columns);

                    // Fills FieldsPropertiesDic, read below for header titles and widths under
                    // keys like "CF_57" or "ParentItem_Subject".
                    CreateFieldsPropertiesDic(fieldsProperties);

                    // Grouping counts as on when the first GroupingItem names a real grouping
                    // rather than one of the two NoGrouping markers. The second level counts only
                    // when the first is on, so a second level alone produces no sub-group header
                    // rows.
                    bool isGrouping = (GroupingField != null && GroupingField.Count > 0 && GroupingField[0].Grouping != "NoGrouping" && GroupingField[0].Grouping != "ParentItem_NoGrouping");
                    bool subIsGrouping = isGrouping && (GroupingField != null && GroupingField.Count > 1 && GroupingField[1].Grouping != "NoGrouping" && GroupingField[1].Grouping != "ParentItem_NoGrouping");
                    // hasAggregates turns on footer rows when any field property has an aggregate
                    // type other than None.
                    bool hasAggregates = fieldsProperties.Where(f => f.AggregateType != FieldPropertiesAggregateEnum.None).ToList().Count > 0;

                    List<string> sortedKeys;
                    long tempId = 0;

                    // The first item's template becomes the template context for label logging and
                    // for the required-field header markers; with no items tempId stays 0 and the
                    // required and response-status header handling below is skipped.
                    if (items != null && items.Count > 0)
                    {
                        tempId = items[0].Template.ID;
                        itemsCount = items.Count;
                    }

                    Log.ServerLog.Debug($"CreateExcel - got templateID {tempId}");
                    // GroupItems returns a two-level tree whose SubGrouping is keyed by group
                    // value, plus the sorted top-level keys. The row writers below walk only this
                    // tree, so items reach the sheet through it whether or not grouping is on.
                    var tempItems = GroupItems(items, out sortedKeys, tempId);

                    tempItems = SortItems(tempItems, SortField, SortOrder);

                    // Has to come before any use of DataSheet or InfoSheet, which this call sets.
                    var excelWorkbook = GetWorkbook(columns.Count, viewID);

                    Log.ServerLog.Debug($"CreateExcel - created workBook");
                    // A delegate's language takes precedence over the principal's. he-IL turns the
                    // sheet right-to-left, and the thread's UI culture decides which language the
                    // resource lookups below (Strings, ReportCaptions, enum captions) return.
                    if (Delegate != null)
                    {
                        if (Delegate.Lang == "he-IL")
                        {
                            DataSheet.DisplayRightToLeft = true;
                        }
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(Delegate.Lang);
                    }
                    else
                    {
                        if (Principal.Lang == "he-IL")
                        {
                            DataSheet.DisplayRightToLeft = true;
                        }
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(Principal.Lang);
                    }

                    Log.ServerLog.Debug($"CreateExcel - created culture");
                    int rowAdd = 0;

                    if (InfoSheet != null)
                    {
                        // The Info sheet carries machine-readable metadata and lookup lists, so it
                        // is hidden rather than removed.
                        InfoSheet.VisibilityType = VisibilityType.Hidden;
                    }

                    // Column 0 holds each row's item JSON and row 0 holds the column keys; both
                    // are hidden, and NOT_FOR_EDIT in column 0 marks rows that are not item rows.
                    DataSheet.Cells.HideColumn(0);
                    DataSheet.Cells.HideRow(0);
                    DataSheet.Cells[0, 0].Value = NOT_FOR_EDIT;

                    Log.ServerLog.Debug($"CreateExcel - hide system sheet");


                    // The view is passed to GetFieldsLabels to resolve per-view column captions.
                    ViewItem view = DashboardModal.Modal.GetView(DelegateID, viewID, false);
                    if (format == ExportFormat.Excel)
                    {
                        // Comment and UpdateStatus are system columns (FieldID -1) handled by
                        // CommentFormatter and UpdateStatusFormatter through FormatDic; they are
                        // added to Excel exports and left out of other formats.
                        columns.Add(new ColumnItem(-1, "Comment", 0, 0));
                        columns.Add(new ColumnItem(-1, "UpdateStatus", 0, 0));
                        if (Principal.Role == UserRoleEnum.Admin.ToString() ||
                            Principal.Role == UserRoleEnum.Instructor.ToString() ||
                            Principal.Role == UserRoleEnum.Viewer.ToString())
                        {
                            // For Admin, Instructor and Viewer roles an extra column is inserted
                            // just before AppearsIn with 1.5 times its width; example: AppearsIn
                            // width 20 gives 30. Nothing is inserted when AppearsIn is not among
                            // the columns.
                            int index1 = columns.FindIndex(i => i.Name == "AppearsIn");
                            if (index1 != -1)
                            {

                                ColumnItem item = new ColumnItem(-1, "AddToParemtItem", 4, (int)(columns[index1].Width * 1.5));
                                columns.Insert(index1, item);
                            }
                        }
                    }

                    Log.ServerLog.Debug($"CreateExcel - added comment and status columns");

                    // cellAdd is the offset from column index to sheet column: 1 for the hidden
                    // JSON column, plus one for each response-status column met so far, because
                    // such a column takes a second sheet column for per-user responses. WriteLine
                    // repeats the same shifting so data lines up with these headers.
                    int cellAdd = 1;

                    int currentRow = rowAdd + 2;

                    // Sheet layout: row 0 hidden keys, row 1 title, row 2 headers, data from row
                    // 3. Rows 0 and 2 are marked NOT_FOR_EDIT here and row 1 just before saving.
                    DataSheet.Cells[rowAdd, 0].Value = NOT_FOR_EDIT;
                    DataSheet.Cells[rowAdd + 2, 0].Value = NOT_FOR_EDIT;

                    string lang = GetLang();

                    // labelsDic is keyed by column Name for system columns and by FieldID text for
                    // custom fields, matching labelsDicKey below.
                    Dictionary<string, ABFieldsLabel> labelsDic = GetFieldsLabels(columns, view);

                    for (int n = 0; n < columns.Count; n++)
                    {
                        ColumnItem column = columns[n];

                        Log.ServerLog.Debug($"CreateExcel - creating column {column.Name} with id {column.FieldID}");


                        Cell fieldIdCell = DataSheet.Cells[rowAdd, n + cellAdd];
                        // Key written to hidden row 0: the FieldID for custom fields or the Name
                        // for system columns, prefixed with the ParentItem caption and a dash for
                        // parent-item columns. Example: custom field 57 gives "57".
                        fieldIdCell.Value = ((column.Type == ColumnEnum.ParentItem) ? Strings.ParentItem + "-" : "") + ((column.FieldID > 0) ? column.FieldID.ToString() : column.Name);

                        Cell cell = DataSheet.Cells[rowAdd + 2, n + cellAdd];
                        // Header style: bold, centred, filled with BackGroundColor, black text and
                        // thin grey borders on all four sides.
                        Style style = cell.GetStyle();
                        style.Font.IsBold = true;
                        style.HorizontalAlignment = TextAlignmentType.Center;
                        style.ForegroundColor = ColorTranslator.FromHtml(BackGroundColor);
                        style.Pattern = BackgroundType.Solid;
                        style.Font.Color = System.Drawing.Color.Black;
                        style.SetBorder(BorderType.BottomBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
                        style.SetBorder(BorderType.LeftBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
                        style.SetBorder(BorderType.RightBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
                        style.SetBorder(BorderType.TopBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
                        cell.SetStyle(style);

                        // Captions resolve in order: the ReportCaptions resource for system
                        // columns (DocID looked up as ID) or the bare name for custom fields, then
                        // a per-language label from labelsDic, then HebrewTitle or EnglishTitle
                        // from field properties; each later source wins when it yields text.
                        // Example for custom field 57: key "CF_57", labelsDicKey "57".
                        string Name = column.Name == "DocID" ? "ID" : column.Name;
                        string defaultText = column.FieldID == -1 ? ReportCaptions.ResourceManager.GetString(Name) : Name;
                        string key = ((column.Type == ColumnEnum.ParentItem) ? "ParentItem_" : "") + ((column.FieldID == -1) ? column.Name : "CF_" + column.FieldID);
                        string labelsDicKey = column.FieldID == -1 ? column.Name : column.FieldID.ToString();
                        try
                        {
                            if (labelsDic.ContainsKey(labelsDicKey))
                            {
                                ABFieldsLabel abFieldLabel = labelsDic[labelsDicKey];

                                if (!string.IsNullOrEmpty(abFieldLabel.Labels))
                                {
                                    // Labels is a JSON object of language code to caption; a parse
                                    // failure is logged by the catch below and the caption keeps
                                    // its earlier value.
                                    Dictionary<string, string> labelsByLang = JSONHelper.ToObject<Dictionary<string, string>>(abFieldLabel.Labels);

                                    if (labelsByLang.ContainsKey(lang) && !string.IsNullOrEmpty(labelsByLang[lang]))
                                    {
                                        defaultText = labelsByLang[lang];

                                        Log.GetLog().DebugFormat("Change Titel from labels. templateID:{0} , fieldID:{1} , newTitel:{2}", tempId, labelsDicKey, defaultText);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.GetLog().Error("Change Titel from labels failed", ex);
                        }


                        if (FieldsPropertiesDic.ContainsKey(key))
                        {
                            var fps = FieldsPropertiesDic[key];
                            if (fps.Count > 0)
                            {
                                // he-IL picks HebrewTitle; any other language picks EnglishTitle.
                                string title = (lang == "he-IL") ? fps[0].HebrewTitle : fps[0].EnglishTitle;

                                if (!string.IsNullOrEmpty(title))
                                {
                                    Log.GetLog().Debug("column title changed to: " + title + " - from field properties");
                                    defaultText = title;
                                }

                                Log.GetLog().Debug("setting column width to : " + fps[0].Width);
                                // The width from field properties is applied even when no title is
                                // set there.
                                DataSheet.Cells.SetColumnWidth(cell.Column, fps[0].Width);
                            }
                        }

                        // defaultText is null when ReportCaptions has no entry for the name, so
                        // the name itself becomes the caption.
                        cell.Value = ((column.Type == ColumnEnum.ParentItem) ? Strings.ParentItem + "-" : "") + (defaultText ?? Name);
                        WrapText(cell, true);

                        // Required markers and response-status handling need a custom field, a
                        // known template and an Excel export; FieldID 0 also passes this check.
                        if (column.FieldID > -1 && tempId > 0 && format == ExportFormat.Excel)
                        {
                            Log.ServerLog.Debug($"CreateExcel - found custom field");
                            if (TemplatesFields != null && TemplatesFields.FieldRelations != null)
                            {
                                var fieldRelation = TemplatesFields.FieldRelations.Find(fr => fr.FieldID == column.FieldID);
                                if (fieldRelation != null)
                                {
                                    // When the first relation found for the field is optional or a
                                    // response-status relation, a second search looks for a
                                    // relation of the same field that is required and not
                                    // response-status, and prefers it. Example: an optional and a
                                    // required relation for field 57 make its header required.
                                    if (!fieldRelation.Required || fieldRelation.Usage == FieldRelationUsageEnum.ResponseStatus)
                                    {
                                        var tempFieldRelation = TemplatesFields.FieldRelations.Find(fr => fr.FieldID == column.FieldID &&
                                                                                                          fr.Required &&
                                                                                                          fr.Usage != FieldRelationUsageEnum.ResponseStatus);
                                        if (tempFieldRelation != null)
                                        {
                                            fieldRelation = tempFieldRelation;
                                        }
                                    }
                                    if (fieldRelation.Required && fieldRelation.Usage != FieldRelationUsageEnum.ResponseStatus)
                                    {
                                        // Required fields get "*" appended and a bold red font.
                                        // Example: "Budget" becomes "Budget*".
                                        object value = cell.Value != null ? cell.Value : "";
                                        value += "*";
                                        cell.Value = value;

                                        Style style2 = cell.GetStyle();
                                        Aspose.Cells.Font font = style2.Font;
                                        font.IsBold = true;
                                        font.Color = Color.Red;
                                        cell.SetStyle(style2);
                                    }
                                    else if (fieldRelation.Usage == FieldRelationUsageEnum.ResponseStatus)
                                    {
                                        // Registering the field in ResponseFieldsDic makes
                                        // WriteLine and the custom formatters give it a second
                                        // sheet column for per-user responses.
                                        if (ResponseFieldsDic.ContainsKey(fieldRelation.FieldID))
                                        {
                                            ResponseFieldsDic[fieldRelation.FieldID] = fieldRelation;
                                        }
                                        else
                                        {
                                            ResponseFieldsDic.Add(fieldRelation.FieldID, fieldRelation);
                                        }

                                        // rowAdd is 0 during header writing, so this is the same
                                        // hidden key cell written above; its key becomes "All_"
                                        // plus the FieldID, e.g. "All_57".
                                        Cell labelCell = DataSheet.Cells[0, n + cellAdd];
                                        labelCell.Value = "All_" + column.FieldID;

                                        // Same header cell as above, rewritten with the plain
                                        // caption and restyled with white text.
                                        Cell fcell2 = DataSheet.Cells[rowAdd + 2, n + cellAdd];
                                        Style s2 = fcell2.GetStyle();
                                        s2.Font.IsBold = true;
                                        s2.HorizontalAlignment = TextAlignmentType.Center;
                                        s2.ForegroundColor = ColorTranslator.FromHtml(BackGroundColor);
                                        s2.Pattern = BackgroundType.Solid;
                                        s2.Font.Color = System.Drawing.Color.White;
                                        style.SetBorder(BorderType.BottomBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
                                        style.SetBorder(BorderType.LeftBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
                                        style.SetBorder(BorderType.RightBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
                                        style.SetBorder(BorderType.TopBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
                                        fcell2.SetStyle(style);
                                        fcell2.Value = (defaultText ?? Name);
                                        WrapText(fcell2, true);
                                        // Shifts every later header one column right, leaving the
                                        // column right after this one for response text.
                                        cellAdd++;
                                    }
                                }
                            }
                            else
                            {
                                Log.ServerLog.Error($"CreateExcel -  TemplatesFields is null " + TemplatesFields);
                            }
                        }
                    }

                    Log.ServerLog.Debug($"CreateExcel - Writing Info started");
                    // WriteInfo runs before any rows. It defines the Info-sheet names
                    // (FieldPriority, FieldStatus, FieldTemplates, FieldFolders, Field<ID>,
                    // Field<ID>Table, Look<ID>) that the formatters' validation formulas refer to,
                    // and sets TO and CC columns to the FORMULA data type. cellAdd already
                    // includes response-status shifts, so the stored column count matches the
                    // sheet.
                    WriteInfo(excelWorkbook, InfoSheet, columns, items, cellAdd, viewID, additionalInfo, showViewID);
                    Log.ServerLog.Debug($"CreateExcel - Writing Info finished");

                    // groupNumber starts as the number of top-level group header lines and gains
                    // one per sub-group header; with footerNumber and items.Count it gives the
                    // lines used, which sizes the blank rows, the validation area and the title
                    // block.
                    int groupNumber = (isGrouping ? sortedKeys.Count : 0);
                    int footerNumber = 0;
                    // Data starts at sheet row 3; lastLine counts lines written below that start.
                    rowAdd = 3;

                    if (items.Count > 0)
                    {
                        Log.ServerLog.Debug($"CreateExcel - number of item: {items.Count}, number of groups: {groupNumber}");

                        int lastLine = 0;

                        string groupName = GetGroupingName(0);
                        string subGroupName = GetGroupingName(1);

                        Log.ServerLog.Debug($"CreateExcel - groupName: {groupName}");
                        // CalcAggregates fills the Aggregates lists on the group tree that the
                        // footer lines print.
                        CalcAggregates(columns, ref tempItems);


                        string onlyItemsColor = SettingsModal.Modal.GetServerSettings("ExcelEditableCellsBackground", "#808080");
                        string subGroupNameColor = SettingsModal.Modal.GetServerSettings("ExcelEditableCellsBackground", "#A6A6A6");

                        // Write order per top-level group: group header when grouping, then
                        // sub-groups each with optional header, items and optional footer, then
                        // the group footer; a grand footer follows all groups.
                        foreach (string groupOninex in sortedKeys)
                        {
                            var group = tempItems.SubGrouping[groupOninex];

                            if (isGrouping)
                            {
                                Log.ServerLog.Debug($"CreateExcel - writing group: {groupName}");
                                // The header shows the total item count across all sub-groups of
                                // this group.
                                int itemsInGroupCount = 0;
                                foreach (string subgroup in group.SubGrouping.Keys)
                                {
                                    itemsInGroupCount += group.SubGrouping[subgroup].Items.Count;
                                }

                                // Top-level headers get a thick top border; sub-group headers
                                // below get a double one.
                                WriteGroupingLine(lastLine + rowAdd, columns.Count, groupOninex, itemsInGroupCount, groupName, 0, onlyItemsColor, CellBorderType.Thick, Format: GetGroupingFormat(0));

                                lastLine++;
                            }

                            List<string> sortedKeys1 = group.SubGrouping.Keys.Select(i => i).ToList();
                            // Sorts sub-group keys with the None caption last and the others by
                            // string.CompareTo. Example: {"B", None, "A"} becomes A, B, None.
                            sortedKeys1.Sort((key1, key2) => (key1 != Strings.None) ? ((key2 != Strings.None) ? key1.CompareTo(key2) : (-1)) : 1);

                            foreach (string key2 in sortedKeys1)
                            {
                                var subGroup = group.SubGrouping[key2];
                                if (subIsGrouping)
                                {
                                    Log.ServerLog.Debug($"CreateExcel - writing group: {subGroupName}");
                                    WriteGroupingLine(lastLine + rowAdd, columns.Count, key2, subGroup.Items.Count, subGroupName, 1, subGroupNameColor, CellBorderType.Double, "  ", Format: GetGroupingFormat(1));
                                    lastLine++;
                                    groupNumber++;
                                }

                                foreach (Item item in subGroup.Items)
                                {
                                    Log.ServerLog.Debug($"CreateExcel - writing group item for doc: {item.DocID}");
                                    // rowAdd stays 3, so the item goes to sheet row lastLine + 3.
                                    WriteLine(columns, lastLine, ref rowAdd, item, isPdf);

                                    lastLine++;
                                }

                                // Sub-group footers need sub-grouping, configured aggregates and
                                // at least one computed aggregate in this sub-group.
                                if (subIsGrouping && hasAggregates && subGroup.Aggregates != null && subGroup.Aggregates.Count > 0)
                                {
                                    Log.ServerLog.Debug($"CreateExcel - writing footer for group: {subGroupName}");
                                    WriteFooterLine(lastLine + rowAdd, columns.Count, subGroup.Aggregates, Color.FromArgb(166, 166, 166), CellBorderType.Double);
                                    footerNumber++;
                                    lastLine++;
                                }
                            }

                            if (isGrouping && hasAggregates && group.Aggregates != null && group.Aggregates.Count > 0)
                            {
                                Log.ServerLog.Debug($"CreateExcel - writing footer for group: {groupName}");

                                WriteFooterLine(lastLine + rowAdd, columns.Count, group.Aggregates, Color.FromArgb(128, 128, 128), CellBorderType.Thick);
                                footerNumber++;
                                lastLine++;
                            }
                        }

                        if (hasAggregates)
                        {
                            Log.ServerLog.Debug($"CreateExcel - writing footer for all items");
                            // Grand footer: black fill with white text, written whenever
                            // aggregates are configured, with or without grouping.
                            WriteFooterLine(lastLine + rowAdd, columns.Count + 1, tempItems.Aggregates, Color.Black, CellBorderType.Thick, Color.White);
                            footerNumber++;
                            lastLine++;
                        }

                        Log.ServerLog.Debug($"CreateExcel - finished writing group lines");
                    }

                    //// Writing empty lines
                    int tempCount = 1;
                    // Blank rows for new items, written for Excel exports only. Each gets a
                    // negative DocID (-1, -2, ...) and DocType 1, which DocTypeFormatter shows as
                    // Task. Example: 10 items, 1 group header, 1 footer and NumberOfNewLines 5
                    // give n from 12 to 16, i.e. sheet rows 15 to 19.
                    if (format == ExportFormat.Excel)
                    {
                        for (int n = items.Count + groupNumber + footerNumber; n < items.Count + NumberOfNewLines + groupNumber + footerNumber; n++)
                        {
                            Item item = new Item()
                            {
                                DocID = tempCount * -1,
                                Status = 2,
                                DocType = 1
                            };

                            Log.ServerLog.Debug($"CreateExcel - writing excel line: {item.DocID}");
                            WriteLine(columns, n, ref rowAdd, item, isPdf);

                            tempCount++;
                        }
                    }

                    foreach (int col in Validations.Keys)
                    {
                        // Each column validation covers rows 3 to 3 plus the total line count.
                        // Example: 10 items, 5 blank rows and 2 group or footer lines give rows 3
                        // to 20.
                        int res = DataSheet.Validations.Add(CellArea.CreateCellArea(3, col, 3 + items.Count + NumberOfNewLines + groupNumber + footerNumber, col));

                        var val = DataSheet.Validations[res];
                        val.Type = Validations[col].Type;
                        val.InCellDropDown = Validations[col].InCellDropDown;
                        val.Formula1 = Validations[col].Formula;
                        val.Operator = OperatorType.NotEqual;
                    }

                    // Per-cell validations from dependent lookups are added for just their own
                    // cell.
                    foreach (string cellName in CellValidations.Keys)
                    {
                        int res = DataSheet.Validations.Add(CellArea.CreateCellArea(cellName, cellName));
                        var val = DataSheet.Validations[res];
                        val.Type = CellValidations[cellName].Type;
                        val.InCellDropDown = CellValidations[cellName].InCellDropDown;
                        val.Formula1 = CellValidations[cellName].Formula;
                        val.Operator = OperatorType.NotEqual;
                    }

                    Log.ServerLog.Debug($"CreateExcel - finished writing excel lines");

                    int cnt = columns.Count;
                    // The autofilter sits on header row 2, from column 0 across the column count.
                    DataSheet.AutoFilter.SetRange(2, 0, cnt);
                    Log.ServerLog.Debug($"CreateExcel - finished going through each cell");

                    // rowAdd is still 3 because WriteLine does not change it, so rows 0 to 2 stay
                    // frozen above the data.
                    DataSheet.FreezePanes(rowAdd, 0, rowAdd, 0);
                    Log.ServerLog.Debug($"CreateExcel - Freeze panes finished");
                    if (format == ExportFormat.Excel)
                    {
                        reportTitle.Replace('@', ' ').Replace('+', ' ').Replace('=', ' ');

                        // A new file gets the title and logo block from ExportHelper; a reopened
                        // file already has its layout and only gets the title rewritten.
                        if (OldFile == null || OldFile.Length == 0)
                        {
                            ExportHelper.AddHeaderTitleAndLogo(DataSheet, DataSheet.DisplayRightToLeft, 1, items.Count + rowAdd + 1 + NumberOfNewLines + groupNumber + footerNumber, 1, columns.Count, reportTitle);
                        }
                        else
                        {
                            ExportHelper.AddTitleToExcel(DataSheet, columns.Count, 1, 1, DataSheet.DisplayRightToLeft, reportTitle);
                        }

                        // Marks the title row as not an item row, completing the markers in column
                        // 0.
                        DataSheet.Cells[1, 0].Value = NOT_FOR_EDIT;
                        excelWorkbook.Save(excel, SaveFormat.Xlsx);
                        Log.ServerLog.Debug($"CreateExcel - workbook saved");
                    }


                    // Disposes the workbook, then deletes the temporary xlsx that only
                    // GetWorkbook's conversion path creates.
                    excelWorkbook.Dispose();

                    if (!String.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
                    {
                        try
                        {
                            File.Delete(tempFilePath);
                        }
                        catch (Exception ex)
                        {
                            Log.ServerLog.Error("Error deleting temp file: " + tempFilePath, ex);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Failed creating excel report!!!", ex);
            }

            return excel;
        }

        /// <summary>
        /// Writes "&lt;CreatedBy caption&gt;: &lt;principal name&gt;" in row lastLine starting at
        /// column columnsCount / 2 + 1, aligned to the outer edge: left on right-to-left sheets,
        /// right otherwise. Example: 10 columns start the text at column 6.
        /// </summary>
        private void AddCreatedByToExcel(int columnsCount, bool isRtl, int lastLine)
        {
            Log.ServerLog.Debug("Adding created by to excel file");

            Cell cell = DataSheet.Cells[lastLine, columnsCount / 2 + 1];
            cell.Value = string.Format("{0}: {1}", Strings.CreatedBy, Principal.PrincipalName);

            Style style = cell.GetStyle();
            style.Font.Size = 10;
            style.VerticalAlignment = TextAlignmentType.Top;
            style.HorizontalAlignment = (isRtl ? TextAlignmentType.Left : TextAlignmentType.Right);
            cell.SetStyle(style);

            DataSheet.Cells.SetRowHeight(cell.Row, 15);

            DataSheet.Cells.Merge(lastLine, columnsCount / 2 + 1, lastLine, columnsCount);
        }

        /// <summary>
        /// Inserts a new row 3, pushing everything from row 3 down by one, and writes the creation
        /// time there through GetDateTimeFormat, with the same half-width placement and alignment
        /// as AddCreatedByToExcel.
        /// </summary>
        private void AddCreatedOnToExcel(int columnsCount, bool isRtl)
        {
            Log.ServerLog.Debug("Adding created on to excel file");

            DataSheet.Cells.InsertRow(3);

            Cell cell = DataSheet.Cells[3, columnsCount / 2 + 1];
            cell.Value = string.Format("{0}: {1}", Strings.CreatedOn, GetDateTimeFormat(DateTime.Now));

            Style style = cell.GetStyle();
            style.Font.Size = 10;
            style.VerticalAlignment = TextAlignmentType.Top;
            style.HorizontalAlignment = (isRtl ? TextAlignmentType.Left : TextAlignmentType.Right);
            cell.SetStyle(style);

            DataSheet.Cells.SetRowHeight(cell.Row, 15);

            DataSheet.Cells.Merge(3, columnsCount / 2 + 1, 3, columnsCount);
        }

        /// <summary>
        /// Places a logo picture at row 2 in column columnsCount. The image folder is resolved
        /// relative to the application base directory, with a different relative path when that
        /// directory lies inside a particular install folder; the first file matching the logo name
        /// pattern is used and row 2 takes the image's pixel height. A missing folder or file is
        /// logged and nothing is inserted.
        /// </summary>
        private void AddLogoImageToExcel(int columnsCount)
        {
            Cell cell = DataSheet.Cells[2, columnsCount / 2 + 1];
            DataSheet.Cells.Merge(2, columnsCount / 2 + 1, 2, columnsCount);

            string logoPath = "";

            if (!AppDomain.CurrentDomain.BaseDirectory.Contains("SelraNiaServer\\"))
            {
                logoPath = AppDomain.CurrentDomain.BaseDirectory + "../SelraNia.Server.WebApp/Images";
            }
            else
            {
                logoPath = AppDomain.CurrentDomain.BaseDirectory.Substring(0, AppDomain.CurrentDomain.BaseDirectory.IndexOf("SelraNiaServer\\")) + "SelraNiaServer/WebServer/Web/Images";
            }

            Log.ServerLog.Debug(string.Format("Getting Logo image from path {0}", logoPath));

            if (Directory.Exists(logoPath))
            {
                string[] logoFiles = Directory.GetFiles(logoPath, "SelraNia.*");

                if (logoFiles.Length > 0)
                {

                    FileInfo file = new FileInfo(logoFiles[0]);

                    Image image = null;

                    int height = 0;

                    if (file.Exists)
                    {
                        Log.ServerLog.Debug("Logo image exists, inserting to excel");
                        image = Image.FromFile(file.FullName);
                        height = image.Height;

                        MemoryStream imageStream = new MemoryStream();
                        image.Save(imageStream, image.RawFormat);
                        DataSheet.Pictures.Add(2, columnsCount, imageStream);
                        DataSheet.Cells.SetRowHeight(cell.Row, height);
                    }
                    else
                    {
                        Log.ServerLog.Debug("Logo image doesn't exist, no need inserting to excel");
                    }
                }
                else
                {
                    Log.ServerLog.Debug("Logo image doesn't exist, no need inserting to excel");
                }
            }
            else
            {
                Log.ServerLog.Debug(string.Format("Couldn't find directoy {0}, not inserting image to excel", logoPath));
            }
        }

        /// <summary>
        /// Writes the report title into row 2, column 1 in 15pt bold underlined text, aligned right
        /// on right-to-left sheets and left otherwise, and merges cells from there toward the
        /// middle of the sheet.
        /// </summary>
        private void AddTitleToExcel(int columnsCount, bool isRtl, string reportTitle)
        {
            Log.ServerLog.Debug(string.Format("Adding title '{0}' to excel file", reportTitle));

            Cell cell = DataSheet.Cells[2, 1];
            Style style = cell.GetStyle();
            style.Font.Size = 15;
            style.Font.IsBold = true;
            style.Font.Underline = FontUnderlineType.Single;
            style.VerticalAlignment = TextAlignmentType.Top;
            style.HorizontalAlignment = (isRtl ? TextAlignmentType.Right : TextAlignmentType.Left);
            cell.SetStyle(style);

            cell.Value = reportTitle;

            DataSheet.Cells.Merge(2, 1, 2, columnsCount / 2 - 1);
        }

        /// <summary>
        /// Resets the sheet-wide default style to a solid white fill and, when a footer exists,
        /// sets black font on the given row; each step logs its own failure without stopping the
        /// other.
        /// </summary>
        private void SetDefaultBackgroundToCells(int rowNumber, int columnNumber, bool isFooterExists)
        {
            Log.ServerLog.Debug("Resetting cells background to white in Excel file");
            try
            {
                DataSheet.Cells.Style.ForegroundColor = System.Drawing.Color.White;
                DataSheet.Cells.Style.Pattern = BackgroundType.Solid;
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("error in SetDefaultBackgroundToCells", ex);
            }
            try
            {
                if (isFooterExists)
                {
                    DataSheet.Cells.Rows[rowNumber].Style.Font.Color = System.Drawing.Color.Black;
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("error in SetDefaultBackgroundToCells - could not set Footer color", ex);
            }
        }

        /// <summary>
        /// Writes one grouping header at sheet row line. Text is "&lt;indent&gt;&lt;groupName&gt;:
        /// &lt;value&gt; - &lt;NumberOfItems&gt;: &lt;count&gt;", or just "&lt;value&gt; -
        /// &lt;NumberOfItems&gt;: &lt;count&gt;" when Format is true. Example: indentation "  ",
        /// group "Status", value "Open", 4 items gives "  Status: Open - &lt;NumberOfItems
        /// caption&gt;: 4".
        /// </summary>
        private void WriteGroupingLine(int line, int columnCount, string key, int count, string groupName, int index, string color, CellBorderType lineStyle, string indentation = "", bool Format = false)
        {
            string groupValue = GetGroupingValue(key, index);
            DataSheet.Cells[line, 0].Value = NOT_FOR_EDIT;
            Cell cell = DataSheet.Cells[line, 1];
            cell.Value = string.Format(Format ? "{2} - {3}: {4}" : "{0}{1}: {2} - {3}: {4}", indentation, groupName, groupValue, Strings.NumberOfItems, count.ToString());

            // SetCellStyle provides direction and alignment; the style set just after adds bold,
            // the fill colour and black borders, with the top border in lineStyle.
            SetCellStyle(cell, true, false);

            Style style = cell.GetStyle();
            style.Font.IsBold = true;
            style.ForegroundColor = ColorTranslator.FromHtml(color);
            style.Pattern = BackgroundType.Solid;
            style.Font.Color = System.Drawing.Color.Black;
            style.SetBorder(BorderType.BottomBorder, CellBorderType.Thin, Color.Black);
            style.SetBorder(BorderType.LeftBorder, CellBorderType.Thin, Color.Black);
            style.SetBorder(BorderType.RightBorder, CellBorderType.Thin, Color.Black);
            style.SetBorder(BorderType.TopBorder, lineStyle, Color.Black);
            cell.SetStyle(style);

            // Merges one row from column 1 across columnCount columns so the text spans the table.
            DataSheet.Cells.Merge(line, 1, 1, columnCount);
        }

        /// <summary>
        /// Writes an aggregate footer row. Each aggregate lands at its ColumnIndex plus 2; several
        /// aggregates for one column are joined with ", " and prefixed with their titles. Example:
        /// ColumnIndex 3 with Sum 10 and Avg 2.5 gives column 5 showing "Sum: 10, Avg: 2.5".
        /// </summary>
        private void WriteFooterLine(int line, int columnCount, List<ExcelAggregateItem> aggregates, Color color, CellBorderType lineStyle, Color textColor = default(Color))
        {
            int address = 2;
            DataSheet.Cells[line, 0].Value = NOT_FOR_EDIT;
            Row row = DataSheet.Cells.Rows[line];
            // The row is styled cell by cell first, then through Row.Style for bold, fill, text
            // colour and a bottom border in lineStyle.
            SetRowStyle(row);
            row.Style.Font.IsBold = true;
            row.Style.ForegroundColor = color;
            row.Style.Pattern = BackgroundType.Solid;
            row.Style.Font.Color = textColor;
            row.Style.SetBorder(BorderType.BottomBorder, lineStyle, Color.Black);

            foreach (ExcelAggregateItem item in aggregates)
            {
                Cell cell = DataSheet.Cells[line, item.ColumnIndex + address];
                string value = cell.Value != null ? cell.Value.ToString() : "";
                string seperator = string.IsNullOrEmpty(value) ? "" : ", ";
                value += seperator + (string.IsNullOrEmpty(item.Title) ? "" : item.Title + ": ") + item.Value;
                cell.Value = value;
                WrapText(cell);
            }
        }

        /// <summary>
        /// Writes one item row at sheet row line + rowAdd. Each cell is cleared and sent to
        /// HandleParentField for parent-item columns, to CustomFormatDic by data type for custom
        /// fields, or to FormatDic by name; other columns stay empty. A formatter exception is
        /// logged and the row goes on. After the cells, ClearData trims the item and its JSON goes
        /// to hidden column 0.
        /// </summary>
        private void WriteLine(List<ColumnItem> columns, int line, ref int rowAdd, Item item, bool isPdf = false)
        {
            int cellAdd = 1;
            for (int n = 0; n < columns.Count; n++)
            {
                ColumnItem column = columns[n];
                Cell cell = DataSheet.Cells[line + rowAdd, n + cellAdd];

                cell.Value = "";
                WrapText(cell);
                string Name = column.Name;
                if (column.Type == ColumnEnum.ParentItem)
                {
                    HandleParentField(DataSheet, cell, item, line + rowAdd, column);
                }
                else if (column.FieldID > 0)
                {
                    FieldDataTypeEnum dataType = (FieldDataTypeEnum)column.DataType;
                    if (CustomFormatDic.ContainsKey(dataType))
                    {
                        try
                        {
                            CustomFormatDic[dataType](DataSheet, cell, item, line + rowAdd, column);
                            // After formatting, read-only template fields, and fields whose
                            // DataType is 2 with an Extra that parses to a positive number, are
                            // painted white to show they are not editable.
                            Field templatesField = TemplatesFields.FieldsDic.ContainsKey(column.FieldID) ? TemplatesFields.FieldsDic[column.FieldID] : null;
                            if (templatesField != null)
                            {
                                long id = 0;
                                Int64.TryParse(templatesField.Extra, out id);
                                if (templatesField.IsReadOnly || (templatesField.DataType == 2 && id > 0))
                                {
                                    ShowForEdit(cell, false);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.ServerLog.Error("Error in custom formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name, ex);
                        }

                    }
                }
                else if (FormatDic.ContainsKey(Name))
                {
                    try
                    {
                        FormatDic[Name](DataSheet, cell, item, line + rowAdd, column);
                    }
                    catch (Exception ex)
                    {
                        Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name, ex);
                    }
                }
                // Response-status columns use two sheet columns, so later columns shift one right,
                // matching the header loop in CreateExcel.
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {
                    cellAdd++;
                }
                // wrapText is false here because WrapText already ran when the cell was cleared.
                SetCellStyle(cell, true, false);

            }

            // ClearData runs after all formatters so they still see the full item.
            ClearData(item);

            string jsonItem = JSONHelper.ToJSONReadOnly(item, true);
            if (CompatibilityMode)
            {
                // In compatibility mode the item is converted to ExcelItemOld before serialising.
                ExcelItemOld oldItem = ExportHelper.ConvertItemToOldExcelItem(item);
                jsonItem = JSONHelper.ToJSONReadOnly(oldItem, true);
            }

            try
            {
                Cell jsonCell = DataSheet.Cells[line + rowAdd, 0];
                jsonCell.Value = jsonItem;
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Failed writing item json to excel, JSON: {jsonItem}");
                // A failure to write the JSON cell is rethrown, which ends the whole export in
                // CreateExcel's catch.
                throw ex;
            }
        }

        /// <summary>
        /// Wraps text when the export has fewer than 500 items or when forced, as for header cells.
        /// Example: with 800 items data cells are left unwrapped while headers still wrap.
        /// itemsCount is set in CreateExcel only when items is non-empty.
        /// </summary>
        private void WrapText(Cell cell, bool forceWrap = false)
        {
            if ((itemsCount < 500) | forceWrap)
            {
                try
                {
                    Style style = cell.GetStyle();
                    style.IsTextWrapped = true;
                    cell.SetStyle(style);
                }
                catch (Exception ex)
                {
                    Log.ServerLog.Error("WrapText is not working cells:" + cell.Name, ex);
                }
            }
        }

        /// <summary>
        /// Builds the ReportInfo metadata and, when an Info sheet exists, writes it with the lookup
        /// lists. Info layout: A1 metadata JSON, B1 view ID when showViewID, B2 additionalInfo, and
        /// from column 3 one two-column block per list: row 1 key, row 2 list JSON, rows from 3
        /// value and ID pairs.
        /// </summary>
        private void WriteInfo(Workbook workbook, Worksheet infoSheet, List<ColumnItem> columns, List<Item> items, int cellAdd, long id, string additionalInfo, bool showViewID)
        {
            List<ExcelField> keyValues = new List<ExcelField>();
            columns.ForEach(i => {
                // Each column entry records its key (Name or FieldID text), data type, whether the
                // first item's template marks it required, and the template field's Extra. TO and
                // CC are switched to FORMULA on the ColumnItem itself, so the change stays on the
                // caller's columns.
                string key = i.FieldID == -1 ? i.Name : i.FieldID.ToString();
                if(i.Name == "TO" || i.Name == "CC")
                {
                    i.DataType = (int)FieldDataTypeEnum.FORMULA;
                }
                
                bool required = false;
                string extra = "";
                if(i.FieldID != -1 && items.Count>0)
                {
                    FieldsRelation fieldsRelation = TemplatesFields.GetFieldsRelation(items[0].Template.ID, i.FieldID);
                    if(fieldsRelation != null)
                    {
                        required = fieldsRelation.Required;
                    }
                    if (TemplatesFields.Fields != null && TemplatesFields.FieldsDic.ContainsKey(i.FieldID))
                    {
                        extra = TemplatesFields.FieldsDic[i.FieldID].Extra;
                    }
                }
                keyValues.Add(new ExcelField() { Key = key, Value = i.DataType.ToString(), Required = required, Extra = extra });
            });
            // ExportType is App when a BaseUrl was given. Rows and Cols are what GetWorkbook reads
            // to clear the data area when this file is reopened. ImportTextFormatting copies the
            // 4096 bit of the principal's DefaultOptionFlags, the same bit that turns on text
            // styling in DescriptionFormatter and TEXTFormatter.
            ReportInfo info = new ReportInfo()
            {
                PrincipalID = Principal.PrincipalID,
                DelegateID = DelegateID,
                ExportType = (BaseUrl == "" ? ReportExportType.Any : ReportExportType.App),
                UseDateTime = UseDateTime,
                DateFormat = (Delegate != null) ? Delegate.DateFormat : Principal.DateFormat,
                NumberOfNewLines = NumberOfNewLines,
                ImportTextFormatting = ((Principal.DefaultOptionFlags & 4096) == 4096),
                Columns = keyValues,
                Rows = items.Count,
                Cols = (columns.Count + cellAdd)
            };

            if (infoSheet != null)
            {
                // Gives rows and columns 1 to 10 of the Info sheet wrapped text, width 15 and a
                // fixed row height.
                Aspose.Cells.Range range = infoSheet.Cells.CreateRange(1, 1, 10, 10);
                Style style2 = workbook.CreateStyle();
                style2.IsTextWrapped = true;
                range.SetStyle(style2);
                range.ColumnWidth = 15;
                range.RowHeight = 12.75;
                string rI = JSONHelper.ToJSONReadOnly(info, true);
                var cell = infoSheet.Cells[0, 0];
                cell.Value = rI;

                if (showViewID)
                {
                    var viewIdCell = infoSheet.Cells[0, 1];
                    viewIdCell.Value = id.ToString();
                }

                var stringFilterCell = infoSheet.Cells[1, 1];
                stringFilterCell.Value = additionalInfo;

                // Lookup and principals custom fields each get their own list block after the
                // fixed lists.
                List<ColumnItem> lookUpColumns = columns.FindAll(i => i.FieldID > 0 && (i.DataType == (int)FieldDataTypeEnum.LOOKUP || i.DataType == (int)FieldDataTypeEnum.PRINCIPALS));

                int line = 1;
                int column = 3;

                // The four fixed lists fill columns 3 to 10, two columns each, and column comes
                // back advanced past them.
                AddTemplates(workbook, infoSheet, ref line, ref column);
                AddPriority(workbook, infoSheet, ref line, ref column);
                AddStatus(workbook, infoSheet, ref line, ref column);
                AddFolders(workbook, infoSheet, ref line, ref column);

                // Add templates fields

                foreach (ColumnItem lookupColumn in lookUpColumns)
                {
                    if (TemplatesFields.FieldsDic.ContainsKey(lookupColumn.FieldID))
                    {
                        Field lookUpField = TemplatesFields.FieldsDic[lookupColumn.FieldID];

                        Dictionary<long, string> parentLookupDic = new Dictionary<long, string>();

                        if (lookUpField.ParentID > 0)
                        {
                            Field pField = TemplatesFields.FieldsDic[lookUpField.ParentID];
                            pField.LookupValues.ForEach(i => parentLookupDic[i.ID] = i.Value);
                        }

                        line = 1;

                        // Row 1 of the block holds the field ID as its key.
                        infoSheet.Cells[line, column].Value = lookUpField.FieldID.ToString();
                        line++;

                        ABFieldsLabel ABlabel = TemplatesFields.FieldsLabels.FirstOrDefault(fl => fl.FieldID == lookupColumn.FieldID);
                        if (ABlabel != null)
                        {
                            string lang = (Delegate != null) ? Delegate.Lang : Principal.Lang;
                            // With a label entry, lookup values are replaced by their label in the
                            // export language; GetLookupLabel changes the LookupValue objects in
                            // place.
                            lookUpField.LookupValues = GetLookupLabel(lookUpField.LookupValues, ABlabel, lang);
                        }

                        // The JSON list leaves disabled values out and carries each value's
                        // ParentID.
                        List<LookupWithParentID> list = lookUpField.LookupValues.Where(i => i.Enabled).ToList().ConvertAll(i => new LookupWithParentID(i.ID, i.Value, i.ParentID));
                        writeJsonToColumn(infoSheet, line, column, JSONHelper.ToJSONReadOnly(list, false));

                        // Named Field<ID>JSON, pointing at the single JSON cell.
                        AddNameRange(workbook, "Field" + lookUpField.FieldID + "JSON", infoSheet.Cells[line, column]);

                        line++;

                        int parentStart = 0;
                        int parentEnd = 0;
                        long parentID = 0;

                        // Writes enabled values and IDs from row 3 and cuts them into
                        // Look<ParentID> names, one per run of values sharing a ParentID. A new
                        // run starts only when ParentID rises, so values are expected in ascending
                        // ParentID order. Example: A(5), B(5), C(7) on rows 3 to 5 give Look5 =
                        // rows 3 to 4 and Look7 = row 5; the opening run with ParentID 0 gets no
                        // name.
                        lookUpField.LookupValues.Where(i => i.Enabled).ToList().
                        ForEach(l =>
                        {

                            infoSheet.Cells[line, column].Value = l.Value;
                            infoSheet.Cells[line, column + 1].Value = l.ID.ToString();
                            if (l.ParentID > parentID)
                            {
                                parentEnd = line - 1;
                                AddNameRangeConnectedLookups(workbook, infoSheet, parentID, parentStart, parentEnd, column);
                                parentID = l.ParentID;
                                parentStart = line;
                            }
                            line++;
                        });
                        parentEnd = line - 1;
                        AddNameRangeConnectedLookups(workbook, infoSheet, parentID, parentStart, parentEnd, column);
                        // count is the number of value rows; Field<ID> (values) and Field<ID>Table
                        // (values with IDs) are made only when it is at least one, so no zero-row
                        // range is created.
                        int count = line > 3 ? line - 3 : 0;
                        if (count > 0)
                        {
                            AddNameRange(workbook, "Field" + lookUpField.FieldID, infoSheet.Cells.CreateRange(3, column, count, 1));
                            AddNameRange(workbook, "Field" + lookUpField.FieldID + "Table", infoSheet.Cells.CreateRange(3, column, count, 2));
                        }
                        // Moves to the next two-column block.
                        column++;
                        column++;
                    }
                }
            }
        }

        /// <summary>
        /// Applies per-language labels to lookup values. ValuesLabels is JSON mapping a value ID to
        /// another JSON string of language to label. The language code uses underscores, so "en-US"
        /// looks up "en_US", and null becomes "he_IL". Values are changed in place; on an exception
        /// the input list is returned, keeping whatever values were already changed.
        /// </summary>
        private List<LookupValue> GetLookupLabel(List<LookupValue> lookupValues, ABFieldsLabel labels, string lang )
        {
            List<LookupValue> returnLookupValues = new List<LookupValue>();
            Dictionary<string, string> valueLabel = new Dictionary<string, string>();
            try
            {
                if (labels != null && !string.IsNullOrEmpty(labels.ValuesLabels))
                {
                    valueLabel = JSONHelper.ToObject < Dictionary < string, string>>( labels.ValuesLabels);
                }

                lang = lang == null ? "he_IL" : lang.Replace("-", "_");

                foreach (LookupValue l in lookupValues)
                {
                    if(valueLabel.ContainsKey(l.ID.ToString()))
                    {
                        Dictionary<string,string> labelLang = JSONHelper.ToObject<Dictionary<string, string>>(valueLabel[l.ID.ToString()]);
                        if(labelLang != null && labelLang.ContainsKey(lang))
                        {
                            l.Value = labelLang[lang];
                        }
                    }
                    returnLookupValues.Add(l);
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Failed getting lookup value label for field id " + lookupValues[0].FieldID, ex);
                returnLookupValues = lookupValues;
            }
            return returnLookupValues;
        }

        /// <summary>
        /// Writes the templates block at the current column: key in row 1, JSON in row 2, value and
        /// ID pairs from row 3, then the names FieldTemplatesJSON, FieldTemplates and
        /// FieldTemplatesTable. Example: 4 templates leave line at 7, so both ranges span rows 3 to
        /// 6. line is reset to 1 and column advances by two for the next block.
        /// </summary>
        private void AddTemplates(Workbook workbook, Worksheet infoSheet, ref int line, ref int column)
        {
            line = 1;

            List<IDValue> list = GetTemplatesList();
            string key = "Templates";
            infoSheet.Cells[line, column].Value = key;
            line++;
            writeJsonToColumn(infoSheet, line, column, JSONHelper.ToJSONReadOnly(list, true));

            AddNameRange(workbook, "Field" + key + "JSON", infoSheet.Cells[line, column]);

            line++;

            foreach (IDValue item in list)
            {
                infoSheet.Cells[line, column].Value = item.Value;
                infoSheet.Cells[line, column + 1].Value = item.ID.ToString();

                line++;
            }
            AddNameRange(workbook, "Field" + key, infoSheet.Cells.CreateRange(3, column, line - 3, 1));
            AddNameRange(workbook, "Field" + key + "Table", infoSheet.Cells.CreateRange(3, column, line - 3, 2));

            column++;
            column++;
        }

        /// <summary>
        /// Same block layout for priorities; FieldPriority is the list PriorityFormatter's
        /// drop-down refers to.
        /// </summary>
        private void AddPriority(Workbook workbook, Worksheet infoSheet, ref int line, ref int column)
        {
            line = 1;

            List<IDValue> list = GetPriorityList();
            string key = "Priority";
            infoSheet.Cells[line, column].Value = key;
            line++;
            writeJsonToColumn(infoSheet, line, column, JSONHelper.ToJSONReadOnly(list, true));

            AddNameRange(workbook, "Field" + key + "JSON", infoSheet.Cells[line, column]);

            line++;
            foreach (IDValue item in list)
            {
                infoSheet.Cells[line, column].Value = item.Value;
                infoSheet.Cells[line, column + 1].Value = item.ID.ToString();

                line++;
            }
            AddNameRange(workbook, "Field" + key, infoSheet.Cells.CreateRange(3, column, line - 3, 1));
            AddNameRange(workbook, "Field" + key + "Table", infoSheet.Cells.CreateRange(3, column, line - 3, 2));

            column++;
            column++;
        }

        /// <summary>
        /// Same block layout for statuses; FieldStatus backs the drop-down StatusFormatter adds on
        /// editable task rows.
        /// </summary>
        private void AddStatus(Workbook workbook, Worksheet infoSheet, ref int line, ref int column)
        {
            line = 1;

            List<IDValue> list = GetStatusList();
            string key = "Status";
            infoSheet.Cells[line, column].Value = key;
            line++;
            writeJsonToColumn(infoSheet, line, column, JSONHelper.ToJSONReadOnly(list, true));

            AddNameRange(workbook, "Field" + key + "JSON", infoSheet.Cells[line, column]);

            line++;

            foreach (IDValue item in list)
            {
                infoSheet.Cells[line, column].Value = item.Value;
                infoSheet.Cells[line, column + 1].Value = item.ID.ToString();

                line++;
            }
            AddNameRange(workbook, "Field" + key, infoSheet.Cells.CreateRange(3, column, line - 3, 1));
            AddNameRange(workbook, "Field" + key + "Table", infoSheet.Cells.CreateRange(3, column, line - 3, 2));

            column++;
            column++;
        }

        /// <summary>
        /// Same block layout for folders, named for FolderFormatter's drop-down.
        /// </summary>
        private void AddFolders(Workbook workbook, Worksheet infoSheet, ref int line, ref int column)
        {
            line = 1;

            List<IDValue> list = GetFoldersList();
            string key = "Folders";
            infoSheet.Cells[line, column].Value = key;
            line++;
            writeJsonToColumn(infoSheet, line, column, JSONHelper.ToJSONReadOnly(list, true));

            AddNameRange(workbook, "Field" + key + "JSON", infoSheet.Cells[line, column]);

            line++;

            foreach (IDValue item in list)
            {
                infoSheet.Cells[line, column].Value = item.Value;
                infoSheet.Cells[line, column + 1].Value = item.ID.ToString();

                line++;
            }
            // With no folders line is still 3; bumping it to 4 makes the named ranges one empty
            // row instead of zero rows.
            line = line == 3 ? line + 1 : line;
            AddNameRange(workbook, "Field" + key, infoSheet.Cells.CreateRange(3, column, line - 3, 1));
            AddNameRange(workbook, "Field" + key + "Table", infoSheet.Cells.CreateRange(3, column, line - 3, 2));

            column++;
            column++;
        }

        /// <summary>
        /// Writes a JSON string into one cell, cut to MAX_CHAR_LENGTH characters when longer; the
        /// stored text is then a prefix of the JSON.
        /// </summary>
        private void writeJsonToColumn(Worksheet infoSheet, int line, int column, string json)
        {
            if (json.Length > MAX_CHAR_LENGTH)
            {
                json = json.Substring(0, MAX_CHAR_LENGTH);
            }
            infoSheet.Cells[line, column].Value = json;
        }

        /// <summary>
        /// Collects every workbook name first and removes them in one call, so the Names collection
        /// is not changed while it is being read.
        /// </summary>
        private void RemoveAllNameRanges(Workbook workbook)
        {
            List<string> list = new List<string>();

            for (int n = 0; n < workbook.Worksheets.Names.Count; n++)
            {
                list.Add(workbook.Worksheets.Names[n].Text);
            }

            workbook.Worksheets.Names.Remove(list.ToArray());
        }

        /// <summary>
        /// Creates or repoints a workbook-level name. The indexer may throw or return null for an
        /// unknown name, and both lead to adding it. RefersTo is then set either way, so a name
        /// that already exists, as in a reopened earlier export, now points at the new range.
        /// </summary>
        private void AddNameRange(Workbook workbook, string name, Aspose.Cells.Range range)
        {
            Name tempName = null;

            try
            {
                tempName = workbook.Worksheets.Names[name];
            }
            catch (Exception)
            {
                tempName = null;
            }

            if (tempName == null)
            {
                workbook.Worksheets.Names.Add(name);

                tempName = workbook.Worksheets.Names[name];
            }

            tempName.RefersTo = range.RefersTo;
        }

        /// <summary>
        /// Names a single cell; the worksheet defaults to Info, and LOOKUPFormatter passes the data
        /// sheet to name a data cell.
        /// </summary>
        private void AddNameRange(Workbook workbook, string name, Cell cell, Worksheet worksheet = null)
        {
            if (worksheet == null)
            {
                worksheet = workbook.Worksheets["Info"];
            }

            Aspose.Cells.Range range = worksheet.Cells.CreateRange(cell.Name);

            AddNameRange(workbook, name, range);
        }

        /// <summary>
        /// Names the rows of one run of child lookup values "Look" plus the parent value's ID.
        /// Example: parentStart 3 and parentEnd 4 give a 2-row range. ParentID 0 and empty runs are
        /// skipped, and errors are logged.
        /// </summary>
        private void AddNameRangeConnectedLookups(Workbook workbook, Worksheet infoSheet, long parentID, int parentStart, int parentEnd, int column)
        {
            if (parentID > 0)
            {
                try
                {
                    string name = "Look" + parentID;
                    if (parentEnd - parentStart + 1 > 0)
                    {
                        Aspose.Cells.Range range = infoSheet.Cells.CreateRange(parentStart, column, parentEnd - parentStart + 1, 1);
                        AddNameRange(workbook, name, range);
                    }
                }
                catch (Exception ex)
                {
                    Log.ServerLog.Error("Error in AddNameRangeConnectedLookups for parentID: " + parentID, ex);
                }
            }
        }

        /// <summary>
        /// Paints the cell to show editability: BackGroundColor when editable, white otherwise. It
        /// sets the fill only.
        /// </summary>
        private void ShowForEdit(Cell cell, bool isForEdit = true)
        {
            Style cellStyle = cell.GetStyle();
            cellStyle.ForegroundColor = isForEdit ? ColorTranslator.FromHtml(BackGroundColor) : Color.White;
            cellStyle.Pattern = BackgroundType.Solid;
            cell.SetStyle(cellStyle);
        }

        /// <summary>
        /// Puts a date into the cell and applies dateTimeFormat when time is shown, dateFormat
        /// otherwise. A null or DateTime.MinValue date writes nothing, leaving the cell's current
        /// content, but the format is still set.
        /// </summary>
        private void SetCellValueAsDate(Cell cell, DateTime? dateTime, bool useDateTime, bool isDateOnly = false)
        {
            DateTime setDate = DateTime.MinValue;
            if (dateTime.HasValue)
            {
                setDate = dateTime.Value;
            }

            if (setDate != DateTime.MinValue)
                cell.PutValue(setDate);

            Style style = cell.GetStyle();
            if (useDateTime && !isDateOnly)
            {
                style.Custom = dateTimeFormat;
            }
            else
            {
                style.Custom = dateFormat;
            }
            cell.SetStyle(style);
        }

        private void InitFormatters() //All Formatters and ValueTypeFormatters.
        {
            if (FormatDic == null)
            {
                FormatDic = new Dictionary<string, GetFormat>()
                {
                    {"ID", new GetFormat(IDFormatter)},
                    {"CreatedByDelegate", new GetFormat(CreatedByDelegateFormatter)},
                    {"From", new GetFormat(FromFormatter)},
                    {"TO", new GetFormat(TOFormatter)},
                    {"CC", new GetFormat(CCFormatter)},
                    {"Priority", new GetFormat(PriorityFormatter)},
                    {"ItemStatus", new GetFormat(ItemStatusFormatter)},
                    {"Status", new GetFormat(StatusFormatter)},
                    {"UserStatus", new GetFormat(UsersStatusFormatter)},
                    {"DocType", new GetFormat(DocTypeFormatter)},
                    {"Subject", new GetFormat(SubjectFormatter)},
                    {"Description", new GetFormat(DescriptionFormatter)},
                    {"AttachCount", new GetFormat(AttachCountFormatter)},
                    {"TemplateName", new GetFormat(TemplateNameFormatter)},
                    {"Folder", new GetFormat(FolderFormatter)},
                    {"FolderName", new GetFormat(FolderFormatter)},
                    {"CreatedOn", new GetFormat(CreatedOnFormatter)},
                    {"StartDate", new GetFormat(StartDateFormatter)},
                    {"MeetingDate", new GetFormat(MeetingDateFormatter)},
                    {"DueDate", new GetFormat(DueDateFormatter)},
                    {"EndDate", new GetFormat(EndDateFormatter)},
                    {"OriginalDueDate", new GetFormat(OriginalDueDateFormatter)},
                    {"ModifiedOn", new GetFormat(ModifiedOnFormatter)},
                    {"StatusDate", new GetFormat(StatusDateFormatter)},
                    {"PublishedDate", new GetFormat(PublishedDateFormatter)},
                    {"CompletionDate", new GetFormat(CompletionDateFormatter)},
                    {"ScheduledTo", new GetFormat(ScheduledToFormatter)},
                    {"ParentItems", new GetFormat(AppearsInFormatter)},
                    {"AppearsIn", new GetFormat(AppearsInFormatter)},
                    {"SubItems", new GetFormat(SubItemsFormatter)},
                    {"Activities", new GetFormat(ActivitiesFormatter)},
                    {"UserActivities", new GetFormat(UserActivitiesFormatter)},
                    {"Comments",new GetFormat(UserActivitiesFormatter)},
                    {"Comment",new GetFormat(CommentFormatter)},
                    {"UpdateStatus",new GetFormat(UpdateStatusFormatter)},
                    {"PerformingDelegate",new GetFormat(PerformingDelegateFormatter)},
                    {"ActualWorkDuration",new GetFormat(ActualWorkDurationFormatter)},
                    {"UserActualWorkDuration", new GetFormat(UserActualWorkDurationFormatter) },
                     {"LateTime", new GetFormat(LateTimeFormatter)}
                };
            }

            if (CustomFormatDic == null)
            {
                CustomFormatDic = new Dictionary<FieldDataTypeEnum, GetFormat>()
                {
                    {FieldDataTypeEnum.BOOL, new GetFormat(BoolFormatter)},
                    {FieldDataTypeEnum.DATE, new GetFormat(DATEFormatter)},
                    {FieldDataTypeEnum.FLOAT, new GetFormat(FLOATFormatter)},
                    {FieldDataTypeEnum.TEXT, new GetFormat(TEXTFormatter)},
                    {FieldDataTypeEnum.LOOKUP, new GetFormat(LOOKUPFormatter)},
                    {FieldDataTypeEnum.PRINCIPALS, new GetFormat(TEXTFormatter)},
                    {FieldDataTypeEnum.FORMULA, new GetFormat(TEXTFormatter)}
                };
            }

            if (ParentFormatDic == null)
            {
                ParentFormatDic = new Dictionary<string, GetFormat>()
                {

                    {"BOOL", new GetFormat(ParentBoolFormatter)},
                    {"DATE", new GetFormat(ParentDateFormatter)},
                    {"FLOAT", new GetFormat(ParentFloatFormatter)},
                    {"DocID", new GetFormat(ParentDocIDFormatter)},
                    {"Priority", new GetFormat(ParentPriorityFormatter)},
                    {"ItemStatus", new GetFormat(ParentStatusFormatter)},
                    {"Status", new GetFormat(ParentStatusFormatter)},
                    {"DocType", new GetFormat(ParentDocTypeFormatter)},
                    {"TemplateName", new GetFormat(ParentTemplateNameFormatter)},
                    {"CreatedOn", new GetFormat(ParentSystemDateFormatter)},
                    {"StartDate", new GetFormat(ParentSystemDateFormatter)},
                    {"MeetingDate", new GetFormat(ParentSystemDateFormatter)},
                    {"DueDate", new GetFormat(ParentSystemDateFormatter)},
                    {"OriginalDueDate", new GetFormat(ParentSystemDateFormatter)},
                    {"ModifiedOn", new GetFormat(ParentSystemDateFormatter)},
                    {"StatusDate", new GetFormat(ParentSystemDateFormatter)},
                    {"PublishedDate", new GetFormat(ParentSystemDateFormatter)},
                    {"CompletionDate", new GetFormat(ParentSystemDateFormatter)},
                    {"ScheduledTo", new GetFormat(ParentSystemDateFormatter)},
                    {"AppearsIn", new GetFormat(ParentAppearsInFormatter)},
                    {"Activities", new GetFormat(ParentActivitiesFormatter)},
                    {"Comments", new GetFormat(ParentCommentsFormatter)},
                    {"Description", new GetFormat(ParentDescriptionFormatter)},
                    {"PerformingDelegate", new GetFormat(ParentPerformingDelegateFormatter)},
                    {"ActualWorkDuration", new GetFormat(ParentActualWorkDurationFormatter)},
                    {"UserActualWorkDuration", new GetFormat(ParentUserActualWorkDurationFormatter)}
                };
            }
        }

        /// <summary>
        /// Writes the item ID as a hyperlink: a client URL when BaseUrl is empty, a dashboard URL
        /// otherwise. Past the hyperlink cap, or when adding the link throws, the ID is written as
        /// plain text.
        /// </summary>
        private void IDFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string cellvalue = item.DocID.ToString();

            if (sheet.Hyperlinks.Count < MAX_Hyperlinks_LENGTH)
            {
                string addr = string.IsNullOrWhiteSpace(BaseUrl) ? GetClientURL(item.DocID.ToString(), DelegateID.ToString(), true) : GetDashboardURL(item.DocID.ToString(), DelegateID.ToString());

                try // in case the the cell 'n line has already been addded if the cell name is a full row like '5:5' it will fail
                {
                    int index = sheet.Hyperlinks.Add(cell.Name, cell.Name, addr, cellvalue, "");
                }
                catch (Exception)
                {
                    cell.Value = cellvalue;
                }

                Style linkStyle = cell.GetStyle();
                linkStyle.VerticalAlignment = TextAlignmentType.Top;

                cell.SetStyle(linkStyle);
            }
            else
            {
                cell.Value = cellvalue;
            }
        }

        private void CreatedByDelegateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            // Names pass through FixUsersNames before writing.
            var str = item.CreatedByDelegate?.Name ?? "";
            cell.Value = FixUsersNames(str);
        }

        private void FromFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var str = item.From != null ? item.From.Name : "";
            cell.Value = FixUsersNames(str);
        }

        private void TOFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            // Recipients are joined with ", " and the cell is marked editable; CCFormatter below
            // does the same for copy recipients.
            var str = String.Join(", ", item.TO.Select(x => x.Name));
            cell.Value = FixUsersNames(str);
            ShowForEdit(cell);
        }
        private void CCFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var str = String.Join(", ", item.CC.Select(x => x.Name));
            cell.Value = FixUsersNames(str);
            ShowForEdit(cell);
        }

        /// <summary>
        /// Shows the priority caption from the PriorityEnum resources, looked up by enum name, and
        /// marks it editable. With an Excel licence the column gets a drop-down over FieldPriority,
        /// defined on the Info sheet by AddPriority.
        /// </summary>
        private void PriorityFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string priority = ((SelraNia.Common.Types.PriorityEnum)item.Priority).ToString();
            string value = PriorityEnum.ResourceManager.GetString(priority);
            cell.Value = value;
            ShowForEdit(cell);
            if (IsLicenseExcel)
            {
                string listName = "FieldPriority";
                if (!Validations.ContainsKey(cell.Column))
                {
                    InnerValidation val = new InnerValidation()
                    {
                        Column = cell.Column,
                        Formula = "=" + listName,
                        InCellDropDown = true,
                        Type = ValidationType.List,

                    };

                    Validations.Add(cell.Column, val);
                }
            }
        }

        /// <summary>
        /// Lists each user as name, line break, status caption, with a blank line between users.
        /// Example: two users give "UserA:\r\n&lt;status&gt;\r\n\r\nUserB:\r\n&lt;status&gt;".
        /// </summary>
        private void UsersStatusFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            string seperator = "";
            if (item.UsersStatus != null && item.UsersStatus.Count > 0)
            {

                foreach (UserStatus user in item.UsersStatus)
                {
                    string status = (SelraNia.Common.Types.StatusEnum)user.Status + "";
                    string statusValue = StatusEnum.ResourceManager.GetString(status);

                    value += seperator + user.Name + ":\r\n" + statusValue;
                    seperator = "\r\n\r\n";
                }
            }
            cell.Value = value;
        }

        private void DocTypeFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            // DocType 1 shows the Task caption; every other value shows Meeting.
            string value = (item.DocType == 1) ? Strings.Task : Strings.Meeting;
            cell.Value = value;
        }

        private void ItemStatusFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string status = ((SelraNia.Common.Types.StatusEnum)item.ItemStatus).ToString();
            string value = StatusEnum.ResourceManager.GetString(status);
            cell.Value = value;
            // Item status is shown read-only.
            ShowForEdit(cell, false);
        }

        private void StatusFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string status = ((SelraNia.Common.Types.StatusEnum)item.Status).ToString();
            string value = StatusEnum.ResourceManager.GetString(status);
            cell.Value = value;
            string listName = "FieldStatus";
            // Only task rows (DocType 1) that are not MeetingClosed are editable. The drop-down
            // over FieldStatus is registered by the first such row and then covers the column's
            // whole validation range, read-only rows included.
            if (item.DocType == 1 && item.Status != (int)SelraNia.Common.Types.StatusEnum.MeetingClosed)
            {
                ShowForEdit(cell);
                if (IsLicenseExcel && !Validations.ContainsKey(cell.Column))
                {
                    InnerValidation val = new InnerValidation()
                    {
                        Column = cell.Column,
                        Formula = "=" + listName,
                        InCellDropDown = true,
                        Type = ValidationType.List,

                    };

                    Validations.Add(cell.Column, val);
                }
            }
            else
            {
                ShowForEdit(cell, false);
            }
        }

        /// <summary>
        /// Subject is editable, and the column widens from the default 15 to 75 on first use.
        /// </summary>
        private void SubjectFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string subject = item.Subject;
            cell.Value = subject ?? "";
            ShowForEdit(cell);
            double width = sheet.Cells.GetColumnWidth(cell.Column);
            if (width == 15)
            {
                sheet.Cells.SetColumnWidth(cell.Column, 75);
            }
        }

        /// <summary>
        /// Writes the description as plain text from FixHtml, cut to MAX_CHAR_LENGTH and passed
        /// through FixRtlText, then assigns HtmlString built from the untouched original. When the
        /// 4096 bit of DefaultOptionFlags is set, a new style takes colour, italic (&lt;em&gt;),
        /// bold (&lt;strong&gt;) and size from the HTML and replaces the cell's style; WriteLine's
        /// SetCellStyle then adds borders and alignment again.
        /// </summary>
        private void DescriptionFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var description = FixHtml(item.Description) ?? "";
            double width = sheet.Cells.GetColumnWidth(cell.Column);
            if (width == 15)
            {
                sheet.Cells.SetColumnWidth(cell.Column, 75);
            }

            if (description != null && description.Length > MAX_CHAR_LENGTH)
            {
                description = description.Substring(0, MAX_CHAR_LENGTH);
            }

            description = FixRtlText(description, Strings.Description);
            cell.Value = description;
            cell.HtmlString = GetHtmlString( item.Description);
            try
            {
                if (!string.IsNullOrEmpty(item.Description) && ((Principal.DefaultOptionFlags & 4096) == 4096))
                {
                    CellsFactory factory = new CellsFactory();
                    Style style2 = factory.CreateStyle();
                    style2.Font.Color = GetColor(item.Description);
                    style2.Font.IsItalic = item.Description.IndexOf("<em>") > -1;
                    style2.Font.IsBold = item.Description.IndexOf("<strong>") > -1;

                    int size = GetSize(item.Description);
                    if (size > 0)
                    {
                        style2.Font.Size = size;
                    }

                    cell.SetStyle(style2);
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error($"DescriptionFormatter - set style failed!! DocID: {item.DocID}", ex);
            }
        }

        private void AttachCountFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            // A null attachment list counts as "0"; the count is stored as text.
            string count = item.Attachments != null ? item.Attachments.Count.ToString() : "0";
            cell.Value = count;
        }

        private void TemplateNameFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            // Items without a template (ID 0 or below) show the Meeting caption for DocType 2 and
            // Task otherwise. Straight double quotes become the ” character.
            string templateName = (item.Template.ID <= 0) ? ((item.DocType == 2) ? Strings.Meeting : Strings.Task) : item.Template.Name;
            string str = templateName.Replace("\"", "”");
            var value = str ?? "";
            cell.Value = value;

            // The template drop-down is registered from rows with DocID below 1, such as the blank
            // new-item rows, and then covers the column's whole validation range.
            if (item.DocID < 1 && IsLicenseExcel)
            {
                string listName = "FieldTemplates";
                if (!Validations.ContainsKey(cell.Column))
                {
                    InnerValidation val = new InnerValidation()
                    {
                        Column = cell.Column,
                        Formula = "=" + listName,
                        InCellDropDown = true,
                        Type = ValidationType.List,

                    };

                    Validations.Add(cell.Column, val);
                }
            }
        }

        /// <summary>
        /// Folder data is loaded on first use through GetFolders; an unknown folder ID shows an
        /// empty cell. With a licence the column gets a drop-down over FieldFolders.
        /// </summary>
        private void FolderFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            if (foldersList == null)
            {
                GetFolders();
            }

            string value = "";

            if (foldersDic.ContainsKey(item.Folder.ID))
            {
                value = foldersDic[item.Folder.ID].Name;
            }

            cell.Value = value;

            if (IsLicenseExcel)
            {
                string listName = "FieldFolders";
                if (!Validations.ContainsKey(cell.Column))
                {
                    InnerValidation val = new InnerValidation()
                    {
                        Column = cell.Column,
                        Formula = "=" + listName,
                        InCellDropDown = true,
                        Type = ValidationType.List,

                    };

                    Validations.Add(cell.Column, val);
                }
            }
        }

        private void CreatedOnFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            // Whether dates include a time is decided per template by DashboardModal.UseDateTime.
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            SetCellValueAsDate(cell, item.CreatedOn, useDateTime);
        }

        private void StartDateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            SetCellValueAsDate(cell, item.StartDate, useDateTime);
            ShowForEdit(cell);
        }
        /// <summary>
        /// Due dates before today on open items get red text; the date itself is editable.
        /// </summary>
        private void DueDateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            if (item.DueDate.HasValue)
            {
                if (item.DueDate.Value.CompareTo(DateTime.Today) < 0 && item.IsOpen())
                {
                    Style cellStyle = cell.GetStyle();
                    cellStyle.Font.Color = System.Drawing.Color.Red;
                    cell.SetStyle(cellStyle);
                }
            }
            SetCellValueAsDate(cell, item.DueDate, useDateTime);
            ShowForEdit(cell);
        }

        private void EndDateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            SetCellValueAsDate(cell, item.EndDate, useDateTime);
            ShowForEdit(cell);
        }

        /// <summary>
        /// MeetingDate shows the item's StartDate, read-only.
        /// </summary>
        private void MeetingDateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            SetCellValueAsDate(cell, item.StartDate, useDateTime);
        }

        /// <summary>
        /// Same red marking as DueDate, applied to the original due date, without the editable
        /// fill.
        /// </summary>
        private void OriginalDueDateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            if (item.OriginalDueDate.HasValue)
            {
                if (item.OriginalDueDate.Value.CompareTo(DateTime.Today) < 0 && item.IsOpen())
                {
                    Style cellStyle = cell.GetStyle();
                    cellStyle.Font.Color = System.Drawing.Color.Red;
                    cell.SetStyle(cellStyle);
                }
            }
            SetCellValueAsDate(cell, item.OriginalDueDate, useDateTime);
        }

        private void ModifiedOnFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            SetCellValueAsDate(cell, item.ModifiedOn, useDateTime);
        }

        private void StatusDateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            SetCellValueAsDate(cell, item.StatusDate, useDateTime);
        }

        private void PublishedDateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            SetCellValueAsDate(cell, item.PublishedDate, useDateTime);
        }

        /// <summary>
        /// Completion date is the ModifiedOn date of Closed items; other items leave the cell
        /// empty.
        /// </summary>
        private void CompletionDateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            if (item.ModifiedOn.HasValue && item.Status == (int)SelraNia.Common.Types.StatusEnum.Closed)
            {
                SetCellValueAsDate(cell, item.ModifiedOn, useDateTime);
            }
        }

        private void ScheduledToFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            SetCellValueAsDate(cell, item.ScheduledTo, useDateTime);
        }

        /// <summary>
        /// Counts sub-items from the SubItemsInfo property, whose entries are separated by "||",
        /// falling back to the SubItems list, then to 0. Example: "a||b||c" gives 3.
        /// </summary>
        private void SubItemsFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string count = "";

            string subItems = item.GetProperty(ItemPropertiesEnum.SubItemsInfo, "");
            if (!string.IsNullOrWhiteSpace(subItems))
            {
                count = subItems.Split(new string[] { "||" }, StringSplitOptions.None).Length.ToString();
            }
            else if (item.SubItems != null && item.SubItems.Count > 0)
            {
                count = item.SubItems.Count.ToString();
            }
            else
            {
                count = "0";
            }

            cell.Value = count;
        }

        /// <summary>
        /// AppearsIn holds "id=name" pairs separated by "|". The loop stops at the first pair that
        /// splits into exactly two parts on "=", so the cell shows that parent's name linked to its
        /// ID. Example: "12=Alpha|15=Beta" shows Alpha linked to item 12.
        /// </summary>
        private void AppearsInFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = item.AppearsIn;
            if (!string.IsNullOrWhiteSpace(value))
            {
                var parts = value.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                value = "";

                string sep = "";
                foreach (var part in parts)
                {
                    var subParts = part.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (subParts.Length == 2)
                    {
                        value += sep + subParts[1];
                        sep = ", ";

                        if (sheet.Hyperlinks.Count < MAX_Hyperlinks_LENGTH)
                        {
                            string addr = string.IsNullOrWhiteSpace(BaseUrl) ? GetClientURL(subParts[0], DelegateID.ToString(), false) : GetDashboardURL(subParts[0], DelegateID.ToString());

                            try // in case the the cell 'n line has already been addded if the cell name is a full row like '5:5' it will fail
                            {
                                int index = sheet.Hyperlinks.Add(cell.Name, cell.Name, addr, value, "");
                            }
                            catch (Exception)
                            {
                                cell.Value = value;
                            }

                            Style linkStyle = cell.GetStyle();
                            linkStyle.VerticalAlignment = TextAlignmentType.Top;
                            cell.SetStyle(linkStyle);
                            break;
                        }
                        else
                        {
                            cell.Value = value;
                            break;
                        }
                    }
                }
                WrapText(cell);
            }
        }

        /// <summary>
        /// Shows non-comment activities through GetActivitiesText, limited by Design.LimitUpdates
        /// and cut to MAX_CHAR_LENGTH. The column widens from 15 to 75 on first use; errors are
        /// logged here and the cell keeps the empty string WriteLine put in it.
        /// </summary>
        private void ActivitiesFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            try
            {
                double width = sheet.Cells.GetColumnWidth(cell.Column);
                if (width == 15)
                {
                    sheet.Cells.SetColumnWidth(cell.Column, 75);
                }
                if (item.Activities != null && item.Activities.Count > 0)
                {
                    List<Activity> updates = item.Activities.FindAll(i => i.ActivityType != ActivityTypeEnum.Comment);


                    text = GetActivitiesText(updates, Design.LimitUpdates, column);

                }

                if (text != null && text.Length > MAX_CHAR_LENGTH)
                {
                    text = text.Substring(0, MAX_CHAR_LENGTH);
                }

                cell.Value = text;
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + text, ex);
            }
        }

        /// <summary>
        /// Same as ActivitiesFormatter for Comment and PublicComment activities, limited by
        /// Design.LimitComments; serves both the UserActivities and Comments columns.
        /// </summary>
        private void UserActivitiesFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            try
            {
                double width = sheet.Cells.GetColumnWidth(cell.Column);
                if (width == 15)
                {
                    sheet.Cells.SetColumnWidth(cell.Column, 75);
                }
                if (item.Activities != null && item.Activities.Count > 0)
                {
                    List<Activity> comments = item.Activities.FindAll(i => i.ActivityType == ActivityTypeEnum.Comment || i.ActivityType == ActivityTypeEnum.PublicComment);

                    text = GetActivitiesText(comments, Design.LimitComments, column);
                }

                if (text != null && text.Length > MAX_CHAR_LENGTH)
                {
                    text = text.Substring(0, MAX_CHAR_LENGTH);
                }

                cell.Value = text;
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + text, ex);
            }
        }

        /// <summary>
        /// Writes ActualWorkDuration, divided by 24 and rounded to 2 decimals when UseDateTime is
        /// off. Example: 36 gives 1.5. A missing value leaves an empty string, and the cell is
        /// read-only.
        /// </summary>
        private void ActualWorkDurationFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string text = "";

            double duration = Double.MinValue;
            if (item.ActualWorkDuration.HasValue)
            {
                duration = item.ActualWorkDuration.Value;
                if (!UseDateTime)
                {
                    duration = Math.Round(((float)item.ActualWorkDuration.Value / 24), 2);
                }
            }

            if (duration != Double.MinValue)
            {
                text = duration.ToString();
                cell.PutValue(duration);
            }

            cell.Value = text;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Splits the summary onto lines. Example: "UserA: 3, UserB: 5" becomes
        /// "UserA:\n3\n\nUserB:\n5".
        /// </summary>
        private void UserActualWorkDurationFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.UserActualWorkDuration != null)
            {
                text = item.UserActualWorkDuration.Replace(": ", ":\n").Replace(", ", "\n\n");
            }
            cell.Value = text;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Lists performing delegates. Entries need an Inner value and a TO list; with exactly one
        /// recipient the cell holds just the Inner name, a later entry replacing an earlier one.
        /// Otherwise entries are joined with ", " as Name plus ": " and the Inner name when the IDs
        /// differ. Example: (UserA, inner UserB) and (UserC, inner UserC) give "UserA: UserB,
        /// UserC".
        /// </summary>
        private void PerformingDelegateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string text = "";

            string seperator = "";
            if (item.PerformingDelegate != null && item.PerformingDelegate.Count > 0)
            {
                foreach (IDNameItemNested user in item.PerformingDelegate)
                {
                    if (user.Inner != null && item.TO != null)
                    {
                        if (item.TO.Count == 1)
                        {
                            text = user.Inner.Name;
                        }
                        else
                        {
                            text += seperator + user.Name + (user.ID != user.Inner.ID ? ": " + user.Inner.Name : "");
                            seperator = ", ";
                        }
                    }
                }
            }

            cell.Value = text;
            WrapText(cell);
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Days late for items with a due date that are not Closed or Canceled: today's UTC date
        /// minus the due date, rounded by Convert.ToInt32, which rounds .5 to even. Example: 2.5
        /// days gives 2 and 3.5 gives 4; zero or negative leaves the cell empty.
        /// </summary>
        private void LateTimeFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string text = "";

            if (item.DueDate.HasValue && item.Status != (int)SelraNia.Common.Types.StatusEnum.Closed && item.Status != (int)SelraNia.Common.Types.StatusEnum.Canceled)
            {
                DateTime DueDate = item.DueDate.Value;
                int Latetime = Convert.ToInt32((DateTime.UtcNow.Date - DueDate).TotalDays);
                text = Latetime > 0 ? Latetime.ToString() : "";
            }
            cell.Value = text;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// The Comment column is at least 30 wide and editable; its cells are otherwise left empty.
        /// </summary>
        private void CommentFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            double width = sheet.Cells.GetColumnWidth(cell.Column);
            if (width < 30)
            {
                sheet.Cells.SetColumnWidth(cell.Column, (float)30);
            }
            ShowForEdit(cell);
        }

        /// <summary>
        /// The UpdateStatus column is widened to at least 42 and left empty, with no editable fill.
        /// </summary>
        private void UpdateStatusFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            double width = sheet.Cells.GetColumnWidth(cell.Column);
            if (width < 42)
            {
                sheet.Cells.SetColumnWidth(cell.Column, 42);
            }
        }

        /// <summary>
        /// Shows a custom bool field as Yes or No: stored "1" is Yes and any other non-empty value
        /// No. An empty value falls back to the template default whose FieldID is -1 and
        /// CustomFieldID is this field, and stays empty if none exists. The column gets a drop-down
        /// listing the Yes and No captions. For response-status fields each principal's answer goes
        /// to the next column as "Name:\r\nYes/No" blocks.
        /// </summary>
        private void BoolFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            try
            {
                long id = column.FieldID;
                value = item.GetCustomFieldValue(id, DelegateID, false, null, "he-IL");
                if (!string.IsNullOrEmpty(value))
                {
                    value = (value == "1") ? Captions.Yes : Captions.No;
                }
                else
                {
                    FieldDefaults defaultValue = TemplatesFields.FieldDefaults.Find(i => i.TemplateID == item.Template.ID && i.FieldID == -1 && i.CustomFieldID == column.FieldID);
                    if (defaultValue != null)
                    {
                        value = (defaultValue.Value == "1") ? Captions.Yes : Captions.No;
                    }
                }
                cell.Value = value;
                if (!Validations.ContainsKey(cell.Column))
                {
                    InnerValidation val = new InnerValidation()
                    {
                        Column = cell.Column,
                        Formula = Captions.Yes + "," + Captions.No,
                        InCellDropDown = true,
                        Type = ValidationType.List,

                    };

                    Validations.Add(cell.Column, val);
                }
                ShowForEdit(cell);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + value, ex);
            }
            string valueResponse = "";
            try
            {
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {

                    string seperator = "";
                    List<FieldValue> boolValue = GetValuesByFieldID(item, column.FieldID);
                    foreach (FieldValue item2 in boolValue)
                    {
                        valueResponse += seperator + item2.PrincipalName + ":\r\n" + (item2.Value == "1" ? Captions.Yes : Captions.No);
                        seperator = "\r\n\r\n";
                    }
                    // line is the absolute row, so the response text lands in the column reserved
                    // right of this one.
                    Cell fcell = sheet.Cells[line, cell.Column + 1];
                    fcell.Value = valueResponse;
                    SetCellStyle(fcell);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text2:" + valueResponse, ex);
            }
        }

        /// <summary>
        /// Parses the stored value with the exact Config.JSONDate format; a value that fails to
        /// parse leaves MinValue, so no date is written but the date format is still set. Adds a
        /// date validation with no formula, and writes per-principal formatted dates to the next
        /// column for response fields.
        /// </summary>
        private void DATEFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            try
            {

                long id = column.FieldID;
                DateTime date = DateTime.MinValue;
                value = item.GetCustomFieldValue(id, DelegateID, false, null, "he-IL");
                DateTime.TryParseExact(value, Config.JSONDate, null, System.Globalization.DateTimeStyles.None, out date);
                SetCellValueAsDate(cell, date, useDateTime);
                if (!Validations.ContainsKey(cell.Column))
                {
                    InnerValidation val = new InnerValidation()
                    {
                        Column = cell.Column,
                        InCellDropDown = false,
                        Type = ValidationType.Date,

                    };

                    Validations.Add(cell.Column, val);
                }
                ShowForEdit(cell);

            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + value, ex);
            }

            string valueResponse = "";
            try
            {
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {

                    string seperator = "";
                    List<FieldValue> dateValue = GetValuesByFieldID(item, column.FieldID);
                    foreach (FieldValue item2 in dateValue)
                    {
                        valueResponse += seperator + item2.PrincipalName + ":\r\n" + GetDateFormat(item2.Value);
                        seperator = "\r\n\r\n";
                    }
                    Cell fcell = sheet.Cells[line, cell.Column + 1];
                    fcell.Value = valueResponse;
                    SetCellStyle(fcell);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text2:" + valueResponse, ex);
            }
        }

        /// <summary>
        /// Writes the raw text, then replaces it with a float when it parses. Built-in number
        /// format 1 (whole) or 2 (two decimals) is picked from the fraction: 3 uses 1, 2.5 uses 2
        /// and shows 2.50. Text that fails to parse leaves floatValue 0 and format 1. Adds a
        /// decimal validation; response fields get GetTextByFieldID text in the next column.
        /// </summary>
        private void FLOATFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            try
            {
                long id = column.FieldID;
                value = item.GetCustomFieldValue(id, DelegateID, false, null, "he-IL");
                cell.Value = value;
                float floatValue;
                if (float.TryParse(value, out floatValue))
                {
                    cell.PutValue(floatValue);
                }

                Style style = cell.GetStyle();
                style.Number = floatValue % 1 == 0 ? (int)1 : (int)2;
                cell.SetStyle(style);
                if (!Validations.ContainsKey(cell.Column))
                {
                    InnerValidation val = new InnerValidation()
                    {
                        Column = cell.Column,
                        InCellDropDown = false,
                        Type = ValidationType.Decimal,

                    };

                    Validations.Add(cell.Column, val);
                }
                ShowForEdit(cell);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + value, ex);
            }

            string valueResponse = "";
            try
            {
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {

                    valueResponse = GetTextByFieldID(item, column.FieldID);
                    Cell fcell = sheet.Cells[line, cell.Column + 1];
                    fcell.Value = valueResponse;
                    SetCellStyle(fcell);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text2:" + valueResponse, ex);
            }

        }

        /// <summary>
        /// Shows the lookup value in the export language and gives the column a drop-down over
        /// Field&lt;ID&gt;. Each lookup cell is also named Field&lt;ID&gt;_&lt;DocID&gt; with "-"
        /// turned into "_", e.g. DocID -3 of field 40 gives Field40__3, so dependent lookups in
        /// other columns can point at it.
        /// </summary>
        private void LOOKUPFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            try
            {
                long id = column.FieldID;
                ABFieldsLabel ABlabel = TemplatesFields.FieldsLabels.Find(fl => fl.TemplateID == item.Template.ID && fl.FieldID == id );
                string lang = (Delegate != null) ? Delegate.Lang : Principal.Lang;
                value = item.GetCustomFieldValue(id, DelegateID, false, ABlabel, lang);
                if (string.IsNullOrEmpty(value))
                {
                    value = "";
                }
                cell.Value = value;
                string listName = "Field" + column.FieldID.ToString();
                if (!Validations.ContainsKey(cell.Column))
                {
                    InnerValidation val = new InnerValidation()
                    {
                        Column = cell.Column,
                        InCellDropDown = true,
                        Formula = "=" + listName,
                        Type = ValidationType.List
                    };

                    Validations.Add(cell.Column, val);
                }
                bool allowForEdit = true;
                if (TemplatesFields.FieldsDic.ContainsKey(column.FieldID))
                {
                    Field columnField = TemplatesFields.FieldsDic[column.FieldID];
                    // For a dependent lookup whose parent column is exported, the column drop-down
                    // is swapped for a per-cell one. Its formula finds this row's parent cell
                    // (Field<ParentID>_<DocID>) in Field<ParentID>Table, takes the ID from its
                    // column 2, and INDIRECT opens LOOK plus that ID; Excel names ignore case, so
                    // it matches the Look<ID> ranges from WriteInfo. Example: a parent value with
                    // ID 12 offers the values in Look12.
                    if (columnField.ParentID > 0)
                    {
                        if (Validations.ContainsKey(cell.Column))
                        {
                            string cellValue = item.DocID.ToString().Replace("-", "_");
                            string parenListName = columnField.ParentID.ToString();
                            if (ColumnsDic.ContainsKey(columnField.ParentID))
                            {
                                Validations.Remove(cell.Column);
                                CellValidations[cell.Name] = new InnerValidation()
                                {
                                    Column = cell.Column,
                                    InCellDropDown = true,
                                    Formula = "=INDIRECT(\"LOOK\"&VLOOKUP(Field" + parenListName + "_" + cellValue + ",Field" + parenListName + "Table,2, FALSE))",
                                    Type = ValidationType.List,
                                };
                            }
                            else
                            {
                                // Without the parent column the list narrows to the current value
                                // in quotes and the cell is shown read-only.
                                Validations[cell.Column].Formula = "=\"" + value + "\"";
                                allowForEdit = false;
                            }
                        }
                    }
                }
                string cellValue2 = item.DocID.ToString().Replace("-", "_");
                string name = listName + "_" + cellValue2;
                AddNameRange(sheet.Workbook, name, cell, sheet);
                ShowForEdit(cell, allowForEdit);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + value, ex);
            }

            string valueResponse = "";
            try
            {
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {
                    valueResponse = GetTextByFieldID(item, column.FieldID);
                    Cell fcell = sheet.Cells[line, cell.Column + 1];
                    fcell.Value = valueResponse;
                    SetCellStyle(fcell);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text2:" + valueResponse, ex);
            }

        }

        /// <summary>
        /// Writes a text-like custom field (TEXT, PRINCIPALS, FORMULA). Data type and Extra come
        /// from the template field, or from FieldCache when the template lacks it. A TEXT template
        /// field with a non-empty Extra is treated as HTML: the HTML goes to HtmlString and FixHtml
        /// text becomes the value. Extra "1" on TEXT with the 4096 option bit also styles the cell
        /// from the HTML.
        /// </summary>
        private void TEXTFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            string html = "";
            try
            {

                long id = column.FieldID;
                ABFieldsLabel ABlabel = TemplatesFields.FieldsLabels.Find(fl => fl.TemplateID == item.Template.ID && fl.FieldID == id);
                string lang = (Delegate != null) ? Delegate.Lang : Principal.Lang;
                value = item.GetCustomFieldValue(id, DelegateID, false, ABlabel, lang);

                FieldDataTypeEnum dataType = FieldDataTypeEnum.TEXT;
                string extra = "";
                if (value != null)
                {
                    bool isHTML = false;
                    if (TemplatesFields != null && TemplatesFields.FieldsDic != null && TemplatesFields.FieldsDic.ContainsKey(column.FieldID))
                    {
                        var f = TemplatesFields.FieldsDic[column.FieldID];
                        if (f != null)
                        {
                            dataType = (FieldDataTypeEnum)f.DataType;
                            extra = f.Extra;
                            isHTML = !string.IsNullOrEmpty(f.Extra) && dataType == FieldDataTypeEnum.TEXT;
                        }
                    }
                    else
                    {
                        SelraNia.Common.Entities.Field field = SelraNia.Common.Entities.FieldCache.GetField(column.FieldID);
                        if (field != null)
                        {
                            dataType = field.DataType;
                            extra = field.Extra;
                        }
                    }

                    if (!string.IsNullOrEmpty(value))
                    {
                        if (extra == "1" && dataType == FieldDataTypeEnum.TEXT && ((Principal.DefaultOptionFlags & 4096) == 4096))
                        {
                            CellsFactory factory = new CellsFactory();
                            Style style2 = factory.CreateStyle();
                            style2.Font.Color = GetColor(value);
                            style2.Font.IsItalic = value.IndexOf("<em>") > -1;
                            style2.Font.IsBold = value.IndexOf("<strong>") > -1;

                            int size = GetSize(value);
                            if (size > 0)
                            {
                                style2.Font.Size = size;
                            }
                            cell.SetStyle(style2);
                        }

                        // Values over MAX_CHAR_LENGTH are cut, after stripping HTML when the field
                        // is HTML.
                        if (value.Length > MAX_CHAR_LENGTH)
                        {
                            value = isHTML ? FixHtml(value) : value;
                            value = value.Substring(0, Math.Min(value.Length, MAX_CHAR_LENGTH));
                        }

                        value = FixUsersNames(value);

                        if (isHTML)
                        {
                            html = value;
                            value = FixHtml(value);
                        }
                    }
                }
                else
                {
                    value = "";
                }
                if (dataType == FieldDataTypeEnum.TEXT)
                {
                    value = FixRtlText(value, Strings.Value);
                }
                // A "publicView: " Extra holds "text|id" entries separated by "||"; texts are
                // joined by line breaks and each id is added as a hyperlink on this cell while
                // under the cap. Example: "Alpha|101||Beta|102" shows "Alpha\nBeta".
                if (extra.StartsWith("publicView: "))
                {
                    string texts = "";
                    string seperator = "";
                    string multivalue = null;
                    multivalue = item.GetCustomFieldValue(id, DelegateID, false, null, "he-IL");
                    
                    if (multivalue != null)
                    {
                        foreach (string part in multivalue.Split(new string[] { "||" }, StringSplitOptions.None))
                        {
                            string[] subPart = part.Split(new char[] { '|' });
                            if (subPart.Length >= 2)
                            {
                                texts += seperator + subPart[0];
                                seperator = "\n";

                                if (sheet.Hyperlinks.Count < MAX_Hyperlinks_LENGTH)
                                {
                                    string addr = string.IsNullOrWhiteSpace(BaseUrl) ? GetClientURL(subPart[1], DelegateID.ToString(), false) : GetDashboardURL(subPart[1], DelegateID.ToString());
                                    try // in case the the cell 'n line has already been addded if the cell name is a full row like '5:5' it will fail
                                    {
                                        int index = sheet.Hyperlinks.Add(cell.Name, cell.Name, addr, FixHtml(texts), "");
                                    }
                                    catch (Exception)
                                    {
                                        cell.Value = value;
                                    }
                                }
                                else
                                {
                                    cell.Value = FixHtml(texts);
                                }
                            }
                        }
                    }

                    if (texts != "")
                    {
                        value = texts;
                        WrapText(cell);
                    }

                }
                else if (extra.StartsWith("ABSeperator_") && (TemplatesFields != null) && (TemplatesFields.FieldDefaults != null))
                {
                    // An "ABSeperator_" Extra shows this template's default value for the field,
                    // stripped of HTML, in place of item data.
                    FieldDefaults field = TemplatesFields.FieldDefaults.FirstOrDefault(f => f.CustomFieldID == column.FieldID && f.TemplateID == item.Template.ID);
                    if (field != null && field.Value != null)
                    {
                        value = FixHtml(field.Value);
                    }

                }
                cell.Value = value;
                if (!string.IsNullOrEmpty(html))
                {
                    cell.HtmlString = GetHtmlString(html);
                }
                ShowForEdit(cell);
            }

            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + value, ex);
            }

            string valueResponse = "";
            try
            {
                // Response fields get per-principal text from GetTextByFieldID in the reserved
                // column to the right.
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {
                    valueResponse = GetTextByFieldID(item, column.FieldID);
                    Cell fcell = sheet.Cells[line, cell.Column + 1];
                    fcell.Value = valueResponse;
                    SetCellStyle(fcell);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text2:" + valueResponse, ex);
            }
        }

        /// <summary>
        /// Applies SetCellStyle to cells 0 through LastCell.Column - 1 of the row.
        /// </summary>
        private void SetRowStyle(Row row, bool isRtl = true, bool wrapText = true)
        {
            for (int n = 0; n < row.LastCell.Column; n++)
            {
                Cell cell = row[n];
                SetCellStyle(cell, isRtl, wrapText);
            }
        }
        /// <summary>
        /// Common cell look: right-to-left text and right alignment when the delegate's language is
        /// he-IL, or, with no delegate, when the principal's is he-IL and isRtl is true; then top
        /// alignment and thin grey borders. Row height is autofitted only for non-PDF exports into
        /// a new file, so a reopened file keeps its row heights.
        /// </summary>
        private void SetCellStyle(Cell cell, bool isRtl = true, bool wrapText = true)
        {
            Style cellStyle = cell.GetStyle();

            if (Delegate != null)
            {
                if (Delegate.Lang == "he-IL")
                {
                    cellStyle.TextDirection = TextDirectionType.RightToLeft;
                    cellStyle.HorizontalAlignment = TextAlignmentType.Right;
                }
            }
            else if (Principal.Lang == "he-IL" & isRtl)
            {
                cellStyle.TextDirection = TextDirectionType.RightToLeft;
                cellStyle.HorizontalAlignment = TextAlignmentType.Right;
            }

            cellStyle.VerticalAlignment = TextAlignmentType.Top;
            cellStyle.SetBorder(BorderType.BottomBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
            cellStyle.SetBorder(BorderType.LeftBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
            cellStyle.SetBorder(BorderType.RightBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
            cellStyle.SetBorder(BorderType.TopBorder, CellBorderType.Thin, Color.FromArgb(128, 128, 128));
            cell.SetStyle(cellStyle);
            if (!isPdf)
            {
                if (OldFile == null || OldFile.Length == 0)
                {
                    DataSheet.AutoFitRow(cell.Row);
                }
            }
            if (wrapText)
            {
                WrapText(cell);
            }

        }

        /// <summary>
        /// Fills a parent-item column from the item's first parent. Custom fields (FieldID above
        /// zero) dispatch on the data type's enum name, system fields on the column name. Without a
        /// matching parent formatter the raw parent value is written, stripped of HTML, cut to
        /// MAX_CHAR_LENGTH when longer, and shown read-only; a missing parent or field gives an
        /// empty cell.
        /// </summary>
        private void HandleParentField(Worksheet DataSheet, Cell cell, Item item, int line, ColumnItem col)
        {
            string value = "";
            if (col.FieldID > 0)
            {
                string dataType = ((FieldDataTypeEnum)(col.DataType)).ToString();
                if (ParentFormatDic.ContainsKey(dataType))
                {
                    ParentFormatDic[dataType](DataSheet, cell, item, line, col);
                    return;
                }


                if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
                {
                    if (item.ParentItems[0].Fields.ContainsKey(col.FieldID.ToString()))
                    {
                        string val = item.ParentItems[0].Fields[col.FieldID.ToString()].Value;

                        value = val;
                        if (value != null && value.Length > MAX_CHAR_LENGTH)
                        {
                            value = FixHtml(value);
                            value = value.Substring(0, Math.Min(value.Length, MAX_CHAR_LENGTH));
                        }
                    }
                }

                cell.Value = FixHtml(value);
                ShowForEdit(cell, false);
            }
            else
            {
                if (!string.IsNullOrEmpty(col.Name))
                {
                    if (ParentFormatDic.ContainsKey(col.Name))
                    {
                        ParentFormatDic[col.Name](DataSheet, cell, item, line, col);
                        return;
                    }
                    if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
                    {
                        if (item.ParentItems[0].Fields.ContainsKey(col.Name))
                        {
                            string val = item.ParentItems[0].Fields[col.Name].Value;

                            value = val;
                            if (value != null && value.Length > MAX_CHAR_LENGTH)
                            {
                                value = FixHtml(value);
                                value = value.Substring(0, Math.Min(value.Length, MAX_CHAR_LENGTH));
                            }
                        }
                    }

                    cell.Value = FixHtml(value);
                    ShowForEdit(cell, false);
                }
            }
        }

        /// <summary>
        /// Parent description as plain text, widening the column from 15 to 75 on first use.
        /// </summary>
        private void ParentDescriptionFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;

                    value = val;
                    double width = sheet.Cells.GetColumnWidth(cell.Column);
                    if (width == 15)
                    {
                        sheet.Cells.SetColumnWidth(cell.Column, (float)75);
                    }

                    if (value != null && value.Length > MAX_CHAR_LENGTH)
                    {
                        value = FixHtml(value);
                        value = value.Substring(0, Math.Min(value.Length, MAX_CHAR_LENGTH));
                    }
                }
            }

            cell.Value = FixHtml(value);
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Parent bool text comes from the Strings resource named "YesNo" plus the stored value,
        /// e.g. "YesNo1"; a missing resource leaves the cell empty.
        /// </summary>
        private void ParentBoolFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    ParentFieldValue val = item.ParentItems[0].Fields[column.FieldID.ToString()];
                    value = Strings.ResourceManager.GetString("YesNo" + val.Value, Strings.Culture);
                }
            }
            if (string.IsNullOrEmpty(value))
            {
                value = "";
            }
            cell.Value = value;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Parent dates are written as formatted text through GetDateTimeFormat or GetDateFormat,
        /// not as date values, so no date number format is applied.
        /// </summary>
        private void ParentDateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    string val = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                    if (UseDateTime)
                    {
                        value = GetDateTimeFormat(val);
                    }
                    else
                    {
                        value = GetDateFormat(val);
                    }
                }
            }
            if (string.IsNullOrEmpty(value))
            {
                value = "";
            }
            cell.Value = value;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Writes the parent value as stored and applies number format 2 to the cell.
        /// </summary>
        private void ParentFloatFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    string val = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                    value = val;
                }
            }
            if (string.IsNullOrEmpty(value))
            {
                value = "";
            }
            cell.Value = value;

            Style style = cell.GetStyle();
            style.Number = 2;
            cell.SetStyle(style);

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Links the parent's DocID as IDFormatter does, using the parent ID for the URL; past the
        /// cap the ID is plain text.
        /// </summary>
        private void ParentDocIDFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;
                    value = val;
                }
            }

            if (!string.IsNullOrEmpty(value))
            {
                if (sheet.Hyperlinks.Count < MAX_Hyperlinks_LENGTH)
                {
                    string addr = string.IsNullOrWhiteSpace(BaseUrl) ? GetClientURL(value, DelegateID.ToString(), false) : GetDashboardURL(value, DelegateID.ToString());

                    try // in case the the cell 'n line has already been addded if the cell name is a full row like '5:5' it will fail
                    {
                        int index = sheet.Hyperlinks.Add(cell.Name, cell.Name, addr, value, "");
                    }
                    catch (Exception)
                    {
                        cell.Value = value;
                    }

                    Style linkStyle = cell.GetStyle();
                    linkStyle.VerticalAlignment = TextAlignmentType.Top;

                    cell.SetStyle(linkStyle);
                }
                else
                {
                    cell.Value = value;
                }
            }
            else
            {
                cell.Value = value;
            }

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Parent priority is stored as integer text and shown through the PriorityEnum captions;
        /// unparsable values leave the cell empty.
        /// </summary>
        private void ParentPriorityFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";

            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;

                    int intVal;
                    if (Int32.TryParse(val, out intVal))
                    {
                        string priority = ((SelraNia.Common.Types.PriorityEnum)intVal).ToString();
                        value = PriorityEnum.ResourceManager.GetString(priority);
                    }
                }
            }

            cell.Value = value;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Same as ParentPriorityFormatter with StatusEnum captions; serves both ItemStatus and
        /// Status.
        /// </summary>
        private void ParentStatusFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;
                    int intVal;
                    if (Int32.TryParse(val, out intVal))
                    {
                        string status = ((SelraNia.Common.Types.StatusEnum)intVal).ToString();
                        value = StatusEnum.ResourceManager.GetString(status);
                    }
                }

            }
            cell.Value = value;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Parent DocType "1" shows Task; any other stored value shows Meeting.
        /// </summary>
        private void ParentDocTypeFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    ParentFieldValue val = item.ParentItems[0].Fields[column.Name];
                    value = (val.Value == "1") ? Strings.Task : Strings.Meeting;
                }

            }


            cell.Value = value;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// The template name comes from the parent's Template object rather than its Fields
        /// dictionary.
        /// </summary>
        private void ParentTemplateNameFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Template != null)
            {
                value = item.ParentItems[0].Template.Name;
            }

            cell.Value = value;
            ShowForEdit(cell, false);

        }

        /// <summary>
        /// Serves each system date column of the parent, looked up by column name.
        /// </summary>
        private void ParentSystemDateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;
                    if (UseDateTime)
                    {
                        value = GetDateTimeFormat(val);
                    }
                    else
                    {
                        value = GetDateFormat(val);
                    }
                }
            }
            if (string.IsNullOrEmpty(value))
            {
                value = "";
            }
            cell.Value = value;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Parent AppearsIn uses the same "id=name|..." format and first-pair rule as
        /// AppearsInFormatter.
        /// </summary>
        private void ParentAppearsInFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;
                    value = val;
                }
            }
            if (!string.IsNullOrWhiteSpace(value))
            {
                var parts = value.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                value = "";
                string sep = "";
                foreach (var part in parts)
                {
                    var subParts = part.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (subParts.Length == 2)
                    {
                        if (sheet.Hyperlinks.Count < MAX_Hyperlinks_LENGTH)
                        {
                            value += sep + subParts[1];
                            sep = ", ";

                            string addr = string.IsNullOrWhiteSpace(BaseUrl) ? GetClientURL(subParts[0], DelegateID.ToString(), false) : GetDashboardURL(subParts[0], DelegateID.ToString());

                            try // in case the the cell 'n line has already been addded if the cell name is a full row like '5:5' it will fail
                            {
                                int index = sheet.Hyperlinks.Add(cell.Name, cell.Name, addr, value, "");
                            }
                            catch (Exception)
                            {
                                cell.Value = value;
                            }
                            break;
                        }
                        else
                        {
                            cell.Value = value;
                            break;
                        }
                    }
                }
                WrapText(cell);
            }
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// The parent's Activities field is JSON whose double quotes may be stored as ”; they are
        /// turned back before parsing. Non-comment activities are rendered with
        /// Design.LimitUpdates; a parse error is logged and leaves the cell as WriteLine left it.
        /// </summary>
        private void ParentActivitiesFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey("Activities"))
                {
                    try
                    {
                        string val = item.ParentItems[0].Fields["Activities"].Value;
                        val = val.Replace("”", "\"");
                        List<Activity> activities = JSONHelper.ToObject<List<Activity>>(val);

                        double width = sheet.Cells.GetColumnWidth(cell.Column);
                        if (width == 15)
                        {
                            sheet.Cells.SetColumnWidth(cell.Column, 75);
                        }
                        if (activities != null && activities.Count > 0)
                        {
                            List<Activity> updates = activities.FindAll(i => i.ActivityType != ActivityTypeEnum.Comment);

                            value = GetActivitiesText(updates, Design.LimitUpdates, column);
                        }

                        if (value != null && value.Length > MAX_CHAR_LENGTH)
                        {
                            value = value.Substring(0, MAX_CHAR_LENGTH);
                        }
                        cell.Value = value;
                        WrapText(cell);
                        ShowForEdit(cell, false);
                    }
                    catch (Exception ex)
                    {
                        Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + value, ex);
                    }

                }
            }
        }

        /// <summary>
        /// Same as ParentActivitiesFormatter for Comment activities, limited by
        /// Design.LimitComments.
        /// </summary>
        private void ParentCommentsFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey("Activities"))
                {
                    try
                    {
                        string val = item.ParentItems[0].Fields["Activities"].Value;
                        val = val.Replace("”", "\"");
                        List<Activity> activities = JSONHelper.ToObject<List<Activity>>(val);

                        double width = sheet.Cells.GetColumnWidth(cell.Column);
                        if (width == 15)
                        {
                            sheet.Cells.SetColumnWidth(cell.Column, 75);
                        }
                        if (activities != null && activities.Count > 0)
                        {
                            List<Activity> comments = activities.FindAll(i => i.ActivityType == ActivityTypeEnum.Comment);

                            value = GetActivitiesText(comments, Design.LimitComments, column);
                        }
                        if (value != null && value.Length > MAX_CHAR_LENGTH)
                        {
                            value = value.Substring(0, MAX_CHAR_LENGTH);
                        }

                        cell.Value = value;
                        WrapText(cell);
                        ShowForEdit(cell, false);
                    }
                    catch (Exception ex)
                    {
                        Log.ServerLog.Error("Error in formater cell:" + cell.Name + ", DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + value, ex);
                    }

                }
            }
        }

        /// <summary>
        /// The parent duration is parsed as a float and, when UseDateTime is off, divided by 24 and
        /// rounded to 2 decimals; e.g. "36" gives 1.5. The cell is written only when the parent's
        /// fields exist.
        /// </summary>
        private void ParentActualWorkDurationFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;
                    float duration;

                    if (!string.IsNullOrEmpty(val) && Single.TryParse(val, out duration))
                    {
                        value = duration.ToString();
                        if (!UseDateTime)
                        {
                            value = Math.Round((duration / 24), 2) + "";
                        }
                    }
                }
                cell.Value = value;
                ShowForEdit(cell, false);
            }
        }

        /// <summary>
        /// Same line splitting as UserActualWorkDurationFormatter, applied to the parent's stored
        /// text.
        /// </summary>
        private void ParentUserActualWorkDurationFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;

                    if (!string.IsNullOrEmpty(val))
                    {
                        value = val.Replace(": ", ":\n").Replace(", ", "\n\n");
                    }
                }
                cell.Value = value;
                WrapText(cell);
                ShowForEdit(cell, false);
            }
        }

        /// <summary>
        /// Parent performers are stored as "name|inner" pairs separated by ","; with one ID in the
        /// parent's TOIds the cell holds just the inner name, otherwise lines of "name: inner", or
        /// just the name when both match. Example: "UserA|UserB,UserC|UserC" with two TO IDs gives
        /// "UserA: UserB\nUserC".
        /// </summary>
        private void ParentPerformingDelegateFormatter(Worksheet sheet, Cell cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;
                    if (!string.IsNullOrEmpty(val))
                    {
                        string seperator = "";
                        List<string> principals = val.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        foreach (string principal in principals)
                        {
                            List<string> principalParts = principal.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            if (principalParts.Count > 1)
                            {
                                if (item.ParentItems[0].Fields["TOIds"].Value.Split(new string[] { "," }, StringSplitOptions.None).ToList().Count == 1)
                                {
                                    value = principalParts[1];
                                }
                                else
                                {
                                    value += seperator + principalParts[0] + (principalParts[0] != principalParts[1] ? ": " + principalParts[1] : "");
                                    seperator = "\n";
                                }
                            }
                        }
                    }

                }
                cell.Value = value;
                WrapText(cell);
                ShowForEdit(cell, false);

            }
        }

        /// <summary>
        /// Reads a font size from "span style=" markup written with a straight or a typographic
        /// quote, takes the text up to "px" and converts it to points. Both markers have the same
        /// length, so one length serves both. Example: 16px gives 12 and 15px gives 11 after
        /// truncation; no marker gives 0, which callers treat as no size.
        /// </summary>
        private int GetSize(string text)
        {
            string htmlToParse = text.ToString();
            int returnValue = 0;
            int fontIndex = text.IndexOf("span style=”font-size:");
            if (fontIndex == -1)
            {
                fontIndex = text.IndexOf("span style=\"font-size:");
            }
            if (fontIndex > -1)
            {
                int endIndex = htmlToParse.IndexOf("px", fontIndex);
                if (endIndex > fontIndex)
                {
                    int len = "span style=”font-size:".Length;
                    string sizePX = htmlToParse.Substring(fontIndex + len, endIndex - (fontIndex + len));
                    returnValue = (int)ConvertFontSizePXToPT(sizePX);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Pixels to points at 0.75 points per pixel; unparsable text gives 0.
        /// </summary>
        private decimal ConvertFontSizePXToPT(string sizePX)
        {
            decimal sizeDEC = 0;
            if (decimal.TryParse(sizePX, out sizeDEC))
            {
                return sizeDEC * 0.75M;
            }
            return 0;
        }

        /// <summary>
        /// Reads a colour from the first "span style=" colour marker up to ";" and parses it with
        /// ColorTranslator.FromHtml. Example: "color:#ff0000;" gives red. No marker, or a parse
        /// failure (logged), gives black.
        /// </summary>
        private Color GetColor(string text)
        {
            string htmlToParse = text.ToString();
            Color returnColor = Color.Black;
            try
            {
                int fontIndex = text.IndexOf("span style=”color:");
                if (fontIndex == -1)
                {
                    fontIndex = text.IndexOf("span style=\"color:");
                }
                if (fontIndex > -1)
                {
                    int endIndex = htmlToParse.IndexOf(";", fontIndex);
                    if (endIndex > fontIndex)
                    {
                        int len = "span style=”color:".Length;
                        string color = htmlToParse.Substring(fontIndex + len, endIndex - (fontIndex + len));
                        returnColor = ColorTranslator.FromHtml(color);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("GetColor failed!!", ex);
            }

            return returnColor;
        }
    }
}
