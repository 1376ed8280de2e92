/*
 * Exports lists of items to an Excel workbook or a PDF, and the Excel file is built so it can be
 * uploaded back later. CreateExcel drives the whole export under a lock. It prepares column and
 * field dictionaries, groups and sorts the items, and gets a workbook from GetWorkbook, which
 * reopens an earlier upload or creates a new one. It then writes header captions, calls WriteInfo
 * to fill the hidden Info sheet with JSON and named lookup ranges, and calls WriteLine for each
 * item, grouping line, footer and blank row. WriteLine sends each cell to a formatter delegate
 * chosen from one of three dictionaries that InitFormatters builds, and it stores the item as JSON
 * in hidden column 1. The DataSheet and InfoSheet fields, set when the workbook is obtained, are
 * shared by all these steps, together with base-class state such as ResponseFieldsDic, ColumnsDic,
 * isPdf and itemsCount.
 */
using System;
namespace SelraNia.Server.Logic
{

    using Syncfusion.XlsIO;

    #region Using

    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    #region TopSql

    using SelraNia.Common;
    using SelraNia.Common.Excel;
    using SelraNia.Common.Logging;
    using SelraNia.Common.Types;
    using SelraNia.Server.Common.Helpers;
    using SelraNia.Server.Data.Dashboard;
    using SelraNia.Shared.Resources;
    using SelraNia.Shared.Web.Common.Entities;
    using SelraNia.Shared.Web.Common.Entities.Base;
    using SelraNia.Shared.Web.Common.Entities.Enums;
    using SelraNia.Shared.Web.Common.Entities.Reports;
    using SelraNia.Shared.Web.Common.Entities.Templates;
    using SelraNia.Shared.Web.Common.Entities.Views;
    using SelraNia.Shared.Web.Common.Helpers;

    using Aspose.Cells;

    using SettingsModal = SelraNia.Server.Data.Dashboard.SettingsModal;
    using Activity = SelraNia.Common.Entities.Activity;
    #endregion
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Web.Security;

    using Syncfusion.ExcelToPdfConverter;
    using Syncfusion.Pdf;
    using Syncfusion.Pdf.Graphics;
    using UserStatus = SelraNia.Shared.Web.Common.Entities.UserStatus;

    #endregion
    /// <summary>
    /// Builds the Data sheet row by row. Rows 1 and 3 hold field keys and captions, row 2 gets the
    /// title, data starts at row 4, and the hidden column 1 holds each row's item as JSON so an
    /// upload can map the cells back to items.
    /// </summary>
    public class ExcelReportLogic : BaseReportLogic
    {
        #region fields&properties
        /// <summary>
        /// Dic for convert data to the corresponding data in the excel file
        /// </summary>
        private Dictionary<string, GetFormat> FormatDic { get; set; }

        /// <summary>
        /// Dic for convert data to the corresponding data in the excel file, for Parent fields
        /// </summary>
        private Dictionary<string, GetFormat> ParentFormatDic { get; set; }

        /// <summary>
        /// Dic for convert data to the corresponding data in the excel file, for custom fields
        /// </summary>
        private Dictionary<FieldDataTypeEnum, GetFormat> CustomFormatDic;

        /// <summary>
        /// represents the background color of all cells in the file
        /// </summary>
        private string BackGroundColor;

        //excel worksheet for data
        private IWorksheet DataSheet;

        //excel worksheet for information - conatains Fields JSON and Fields
        private IWorksheet InfoSheet;

        /// <summary>
        /// Is it compatability mode (old excel files) for upload
        /// </summary>
        private bool CompatibilityMode;

        /// <summary>
        /// maximum number of hyperlinks written to a sheet
        /// </summary>
        private readonly int MAX_HYPERLINKS_LENGTH = 65530;
        #endregion

        /// <summary>
        /// The engine is created with the instance and is disposed near the end of CreateExcel,
        /// after the workbook is closed.
        /// </summary>
        readonly ExcelEngine _excelEngine = new ExcelEngine();

        #region ctor
        /// <summary>
        /// All report settings pass straight to the base class. This constructor only adds the
        /// formatter tables and two server settings that later steps read.
        /// </summary>
        public ExcelReportLogic(long delegateID, PrincipalItem principal, TemplatesFields templatesFieldsFields, bool useDateTime, List<GroupingItem> groupingField, string sortField, int sortOrder, ReportDesign design, byte[] oldFile = null, string baseUrl = "", int numberOfNewLines = 5, PrincipalItem delegateItem = null)
            : base(delegateID, principal, templatesFieldsFields, useDateTime, groupingField, sortField, sortOrder, design, oldFile, baseUrl, numberOfNewLines, delegateItem)
        {
            // The formatter dictionaries must exist before any WriteLine call, because WriteLine
            // indexes them without checking for null.
            InitFormatters();

            // HTML color string used as the fill for editable cells and header captions.
            // ShowForEdit parses it again on every call.
            BackGroundColor = SettingsModal.Modal.GetServerSettings("ExcelEditableCellsBackground", "#e6e6e6");
            // When set, WriteLine serializes each row through the old item layout (ExcelItemOld)
            // instead of the current Item JSON.
            CompatibilityMode = SettingsModal.Modal.GetServerSettings("CompatibilityMode", false);
        }
        #endregion
        #region create excel flow

        /// <summary>
        /// Creates a fresh workbook. The columnsCount argument does not affect the layout that
        /// results.
        /// </summary>
        public IWorkbook CreateExcelWorkbook(int columnsCount)
        {
            IApplication application = _excelEngine.Excel;
            var workbook = default(IWorkbook);
            String[] sheetToCreate = new string[] { "Data", "Info" };
            // Without the Excel license the workbook has only the Data sheet. InfoSheet then stays
            // null, which makes CreateExcel skip hiding it and WriteInfo skip every Info write,
            // and the formatters skip the dropdowns that point at Info ranges.
            if (!IsLicenseExcel)
            {
                sheetToCreate= new string[] { "Data"};
            }
            workbook = application.Workbooks.Create(sheetToCreate);
            DataSheet = workbook.Worksheets["Data"];
            // Both sheet fields are set here, so callers must obtain the workbook through this
            // method or GetWorkbook before they touch DataSheet.
            InfoSheet = IsLicenseExcel?workbook.Worksheets["Info"]:null;

            // Columns 1 to 100 start at width 15. Several formatters treat a width of exactly 15
            // as untouched and widen the column to 75, while a width set from field properties is
            // left alone.
            DataSheet.Range[1, 1, 1, 100].ColumnWidth = 15;

            return workbook;
        }

        /// <summary>
        /// Reuses the uploaded file when one exists and the license allows it, so the user's sheet
        /// keeps its own layout and names. Otherwise, and also when both ways of opening the file
        /// fail, it builds a new workbook.
        /// </summary>
        public IWorkbook GetWorkbook(int columnsCount)
        {
            IApplication application = _excelEngine.Excel;
            var workbook = default(IWorkbook);

            // All three conditions must hold. An empty byte array or an unlicensed run goes
            // straight to a new workbook.
            if (OldFile != null && OldFile.Length > 0 && IsLicenseExcel)
            {
                Stream readStream = new MemoryStream(OldFile);

                try
                {
                    try
                    {
                        // First attempt: open the bytes directly with the XlsIO engine. Any
                        // exception here falls through to the conversion path in the catch block.
                        workbook = application.Workbooks.Open(readStream);
                        DataSheet = workbook.Worksheets["Data"];
                        InfoSheet = workbook.Worksheets["Info"];

                        // Hyperlinks are removed from the last index down so that each RemoveAt
                        // does not shift the ones still to be removed. The formatters then add
                        // fresh links.
                        for (int i = DataSheet.HyperLinks.Count - 1; i >= 0; i--)
                        {
                            DataSheet.HyperLinks.RemoveAt(i);
                        }

                        // The Info sheet's A1 holds the ReportInfo JSON written by WriteInfo on
                        // the previous export. Its Rows and Cols values say how much of the old
                        // data area to wipe.
                        string cell = InfoSheet.Range[1, 1].Text;

                        if (!String.IsNullOrWhiteSpace(cell))
                        {
                            ReportInfo info = JSONHelper.ToObject<ReportInfo>(cell);

                            if (info != null)
                            {
                                // Example: Rows 20 and Cols 12 clear the range from A1 to K30,
                                // that is 30 rows and 11 columns. Cols was stored as the column
                                // count plus the first data column, so subtracting one covers the
                                // written columns.
                                int rows = (int)info.Rows + 10;
                                int cols = (int)info.Cols - 1;

                                if (rows > 0 && cols > 0)
                                {
                                    // ClearAll removes values, styles and validation, so the old
                                    // rows cannot survive under shorter new data.
                                    IRange clearRange = DataSheet.Range[1, 1, rows, cols];
                                    clearRange.Clear(ExcelClearOptions.ClearAll);
                                }
                            }
                        }
                    }
                    catch
                    {
                        var fileService = FilesModal.Modal;

                        // Fallback path: the bytes are read with Aspose.Cells and saved as .xlsx
                        // to a temp file, and that file is opened instead. tempFilePath is kept so
                        // CreateExcel can delete the file at the end.
                        readStream = new MemoryStream(OldFile);
                        var wb = new Workbook(readStream);
                        tempFilePath = Path.GetTempFileName() + ".xlsx";
                        wb.Save(tempFilePath, SaveFormat.Xlsx);

                        // From here the steps repeat the first attempt: pick the sheets, drop the
                        // hyperlinks and clear the old data area.
                        workbook = application.Workbooks.Open(tempFilePath);
                        DataSheet = workbook.Worksheets["Data"];
                        InfoSheet = workbook.Worksheets["Info"];

                        for (int i = DataSheet.HyperLinks.Count - 1; i >= 0; i--)
                        {
                            DataSheet.HyperLinks.RemoveAt(i);
                        }

                        string cell = InfoSheet.Range[1, 1].Text;

                        if (!String.IsNullOrWhiteSpace(cell))
                        {
                            ReportInfo info = JSONHelper.ToObject<ReportInfo>(cell);

                            if (info != null)
                            {
                                int rows = (int)info.Rows + 10;
                                int cols = (int)info.Cols - 1;

                                if (rows > 0 && cols > 0)
                                {
                                    IRange clearRange = DataSheet.Range[1, 1, rows, cols];
                                    clearRange.Clear(ExcelClearOptions.ClearAll);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when both the direct open and the conversion fail. The export then
                    // carries on with a new workbook instead of failing.
                    Log.ServerLog.Warn("Error opening existing file we will create a new file", ex);
                    workbook = CreateExcelWorkbook(columnsCount);
                }
            }
            else
            {
                // This branch covers a new export, an empty OldFile and an unlicensed run.
                workbook = CreateExcelWorkbook(columnsCount);
            }

            return workbook;
        }

        /// <summary>
        /// this is the build of the excel file, builds from items
        /// </summary>
        /// <param name="reportTitle">string with the report titel</param>
        /// <param name="columns">columns to bring their data to excel file </param>
        /// <param name="fieldsProperties">the custom fields to bring all their data</param>
        /// <param name="items">the data</param>
        /// <returns></returns>
        public MemoryStream CreateExcel(String reportTitle,
            List<ColumnItem> columns,
            List<FieldProperties> fieldsProperties,
            List<Item> items,
            string imageBase64 = "",
            ExportFormat format = ExportFormat.Excel,
            long id = 0,
            string additionalInfo = "",
            bool showViewID = false)
        {
            // isPdf is true for every format other than Excel. SetCellStyle reads it to skip
            // AutofitRows, and WriteLine receives it to decide whether tall cells are split across
            // rows.
            isPdf = format != ExportFormat.Excel;
            Log.ServerLog.Info("CreateExcel Columns:" + JSONHelper.ToJSONReadOnly(columns));
            var result = new MemoryStream();
            try
            {
                // The whole export runs under syncLock because it fills instance state (DataSheet,
                // the dictionaries, itemsCount and the response-field map) that a second export on
                // the same instance would overwrite.
                lock (syncLock)
                {
                    #region prepare 
                    //no need in docid in the excel
                    int docIDIndex = columns.FindIndex(i => i.Name == "DocID" && i.Type == ColumnEnum.ColumnField);
                    // The columns list belongs to the caller and is changed in place: DocID is
                    // removed here, and the Comment, UpdateStatus and AddToParemtItem columns are
                    // added later.
                    if (docIDIndex != -1)
                    {
                        columns.RemoveAt(docIDIndex);
                    }
                    // ColumnsDic is keyed by FieldID, so columns sharing an ID overwrite each
                    // other and the last one wins. LOOKUPFormatter checks it to see whether a
                    // parent lookup column is in the report.
                    columns.ForEach(i => ColumnsDic[i.FieldID] = i);
                    FixParentFieldOrder(columns);
                    CreateFieldsPropertiesDic(fieldsProperties);
                    // A main grouping counts only when its value is neither of the two no-grouping
                    // markers.
                    bool isGroupExists = GroupingField != null && GroupingField.Count > 0 && GroupingField[0].Grouping != "NoGrouping" && GroupingField[0].Grouping != "ParentItem_NoGrouping";
                    // A sub grouping needs a main grouping and a second entry that is also not a
                    // no-grouping marker.
                    bool isSubGroupExists = isGroupExists && GroupingField != null && GroupingField.Count > 1 && GroupingField[1].Grouping != "NoGrouping" && GroupingField[1].Grouping != "ParentItem_NoGrouping";
                    // Footers are written when any field property asks for an aggregate, that is,
                    // has a nonzero AggregateType.
                    bool isFooterExists = fieldsProperties.Where(f => f.AggregateType != 0).ToList().Count > 0;
                    long templateID = 0;
                    // The template comes from the first item only. It drives the required-field
                    // stars and the label lookups, and itemsCount later decides whether WrapText
                    // runs.
                    if (items != null && items.Count > 0)
                    {
                        templateID = items[0].Template.ID;
                        itemsCount = items.Count;
                    }
                    Log.ServerLog.Debug("CreateExcel - got templateID " + templateID);


                    #endregion

                    //group items
                    List<string> mainSortValuesList;
                    // Builds the two-level group tree. mainSortValuesList gives the order in which
                    // the write loop visits the top-level keys.
                    ExcelItemsGroup group = GroupItems(items, out mainSortValuesList,templateID);
                    group = SortItems(group, SortField, SortOrder);

                    #region create workbook
                    // Must run before any DataSheet access below, because it sets DataSheet and
                    // InfoSheet.
                    IWorkbook workbook = GetWorkbook(columns.Count);
                    Log.ServerLog.Debug("CreateExcel - created workBook");
                    workbook.Version = ExcelVersion.Excel2013;

                    // The language comes from the delegate when there is one, otherwise from the
                    // principal. Hebrew turns the workbook right-to-left.
                    if (Delegate != null)
                    {
                        if (Delegate.Lang == "he-IL")
                        {
                            workbook.IsRightToLeft = true;
                        }

                        // Setting the thread's UI culture changes the language of the resource
                        // lookups used later, for captions, status and priority names, and the Yes
                        // and No texts.
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(Delegate.Lang);

                    }
                    else
                    {
                        if (Principal.Lang == "he-IL")
                        {
                            workbook.IsRightToLeft = true;
                        }

                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(Principal.Lang);
                    }
                    Log.ServerLog.Debug("CreateExcel - created culture");
                    int rowAdd = 0;//row relative to the added top of the spreadsheet

                    //hide the system sheet, should be first
                    if (InfoSheet != null)
                    {
                        // Hides the Info sheet whose JSON and lookup ranges feed the dropdowns and
                        // the upload.
                        InfoSheet.Visibility = WorksheetVisibility.Hidden;
                    }

                    #region indicate system columns and rows
                    //hide first column with the doc json stuff
                    DataSheet.ShowColumn(1, false);
                    // Row 1 holds the field keys read on upload and column 1 holds each row's
                    // JSON. Both are hidden from the user.
                    DataSheet.ShowRow(1, false);

                    //write for each column that it is system,  so can check on load
                    DataSheet.Range[1, 1].Text = NOT_FOR_EDIT;
                    #endregion
                    Log.ServerLog.Debug("CreateExcel - hide system sheet");

                    if (format == ExportFormat.Excel)
                    {
                        // Excel exports get two extra trailing columns, Comment and UpdateStatus,
                        // with FieldID -1. They have dedicated formatters that widen them and mark
                        // Comment editable.
                        columns.Add(new ColumnItem(-1, "Comment", 0, 0));
                        columns.Add(new ColumnItem(-1, "UpdateStatus", 0, 0));
                        // Only these three roles get the AddToParemtItem column, placed right
                        // after AppearsIn at 1.5 times its width. For example, an AppearsIn width
                        // of 20 gives 30. No formatter is registered for that name, so its cells
                        // stay empty and receive only styling.
                        if (Principal.Role == UserRoleEnum.Admin.ToString() || Principal.Role == UserRoleEnum.Publisher.ToString() || Principal.Role == UserRoleEnum.Manager.ToString())
                        {
                            int appearsInIndex = columns.FindIndex(i => i.Name == "AppearsIn");
                            if (appearsInIndex != -1)
                            {
                                ColumnItem addToParentColumn = new ColumnItem(-1, "AddToParemtItem", 4, (int)(columns[appearsInIndex].Width * 1.5));
                                columns.Insert(appearsInIndex + 1, addToParentColumn);
                            }
                        }
                    }
                    Log.ServerLog.Debug("CreateExcel - added comment and status columns");

                    #region prepare 2

                    // Current sheet column for column index 0. It grows by one for each response
                    // field, because an extra column is placed after that field.
                    int firstDataColumn = 2; //the first column with the data and not the JSON

                    // Captions go in row 3. The AutoFilter and FreezePanes below are set from this
                    // row.
                    int titleRow = rowAdd + 3;

                    //write for each column that it is system,  so can check on load
                    DataSheet.Range[rowAdd + 1, 1].Text = NOT_FOR_EDIT;

                    // Column 1 of the caption row is also marked as a system cell.
                    DataSheet.Range[rowAdd + 3, 1].Text = NOT_FOR_EDIT;

                    #endregion

                    #region write header
                    // _lang selects the entry from each field's Labels JSON. fieldsLabels is keyed
                    // by the column name for system fields and by the FieldID string for custom
                    // fields.
                    var _lang = GetLang();
                    var fieldsLabels = GetFieldsLabels(columns, id);
                    // Writes two header rows for each column. Row 1 gets the key the upload reads:
                    // the FieldID for custom fields or the name for system fields, prefixed with
                    // the ParentItem text for parent fields. Examples are "57" and
                    // "ParentItem-Subject". Row 3 gets the caption the user sees.
                    for (int i = 0; i < columns.Count; i++)
                    {
                        var column = columns[i];
                        Log.ServerLog.Debug($"CreateExcel - creating column {column.Name} with id {column.FieldID}");
                        var cell = DataSheet.Range[rowAdd + 1, i + firstDataColumn];
                        //write for each column for each id
                        cell.Text = (column.Type == ColumnEnum.ParentField ? Common.Resources.Strings.ParentItem + "-" : "") + (column.FieldID > 0 ? (column.FieldID.ToString()) : column.Name);
                        
                        var cellNames = DataSheet.Range[rowAdd + 3, i + firstDataColumn];

                        //set Header style
                        cellNames.CellStyle.Font.Bold = true;

                        cellNames.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                        cellNames.CellStyle.Color = ColorTranslator.FromHtml(BackGroundColor);
                        cellNames.CellStyle.Font.Color = ExcelKnownColors.Black;

                        cellNames.BorderAround(ExcelLineStyle.Thin, Color.FromArgb(128, 128, 128));
                        // Caption priority, lowest to highest: the column name, where DocID
                        // becomes ID; the ReportCaptions resource for system columns; the
                        // per-language Labels JSON; the field-properties title.
                        var captionName = column.Name == "DocID" ? "ID" : column.Name;

                        // The resource lookup can return null for an unknown name. The final
                        // caption then falls back to captionName.
                        var cName = column.FieldID == -1 ? Shared.Resources.Lists.ReportCaptions.ResourceManager.GetString(captionName) : captionName;
                        // Key format used by FieldsPropertiesDic. Examples are "Subject", "CF_57"
                        // for custom field 57 and "ParentItem_CF_57" for its parent copy.
                        var fieldCaptionName = (column.Type == ColumnEnum.ParentField ? "ParentItem_" : "") + (column.FieldID == -1 ? column.Name : "CF_" + column.FieldID);
                        var fieldName = column.FieldID == -1 ? column.Name : column.FieldID.ToString();
                        try
                        {
                            // Labels is a JSON dictionary from language code to caption. An empty
                            // entry for the current language keeps the earlier caption, and a
                            // parse error is logged and also keeps it.
                            if (fieldsLabels.ContainsKey(fieldName))
                            {
                                var _label = fieldsLabels[fieldName];
                                if (!String.IsNullOrEmpty(_label.Labels))
                                {
                                    var labelsDic = JSONHelper.ToObject<Dictionary<string, string>>(_label.Labels);
                                    if (labelsDic.ContainsKey(_lang) && !String.IsNullOrEmpty(labelsDic[_lang]))
                                    {
                                        cName = labelsDic[_lang];
                                        Log.GetLog().DebugFormat("Change Titel from labels. templateID:{0} , fieldID:{1} , newTitel:{2}", templateID, fieldName, cName);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.GetLog().Error("Change Titel from labels failed", ex);
                        }
                        // Field properties can override both the caption and the width. Only the
                        // first entry for the key is used.
                        if (FieldsPropertiesDic.ContainsKey(fieldCaptionName))
                        {
                            var fields = FieldsPropertiesDic[fieldCaptionName];
                            if (fields.Count > 0)
                            {
                                // Only Hebrew picks HebrewTitle. Every other language uses
                                // EnglishTitle, and an empty title leaves the caption unchanged.
                                var titel = _lang == "he-IL" ? fields[0].HebrewTitle : fields[0].EnglishTitle;
                                if (!String.IsNullOrEmpty(titel))
                                {
                                    Log.GetLog().Debug("column title changed to: " + titel + " - from field properties");
                                    cName = titel;
                                }
                                Log.GetLog().Debug("setting column width to : " + fields[0].Width);
                                // A width set here is usually not 15, so formatters that widen
                                // default-width columns to 75 leave this column alone.
                                cellNames.ColumnWidth = fields[0].Width;
                            }

                        }

                        // The parent prefix is added again to the final caption, so parent columns
                        // read "<ParentItem text>-<caption>".
                        cellNames.Text = (column.Type == ColumnEnum.ParentField ? Common.Resources.Strings.ParentItem + "-" : "") + (cName ?? captionName);
                        WrapText(cellNames, true);
                        #region add required sign
                        // Required stars and response columns apply only to Excel exports of
                        // custom fields when a template is known from the first item.
                        if (column.FieldID > -1 && templateID > 0 && format == ExportFormat.Excel)
                        {
                            Log.ServerLog.Debug("CreateExcel - found custom field");
                            if (TemplatesFields != null && TemplatesFields.FieldRelations != null)
                            {
                                // The relation is looked up for the first item's template. Items
                                // of other templates in the same report share this header.
                                FieldsRelation fieldRelation = TemplatesFields.FieldRelations.Find(fr => fr.TemplateID == templateID && fr.FieldID == column.FieldID);
                                if (fieldRelation != null)
                                {
                                    //add require star
                                    if (fieldRelation.Required && fieldRelation.Usage != 3)
                                    {
                                        // Appends a star and colors only that last character. For
                                        // "Name*" the length is 5, so SetFont(4, 4) makes just the
                                        // star bold and red.
                                        cellNames.Text += "*";
                                        var textRich = cellNames.RichText;
                                        IFont font = workbook.CreateFont();
                                        font.Bold = true;
                                        font.RGBColor = Color.Red;
                                        var strlength = cellNames.Text.Length;
                                        textRich.SetFont(strlength - 1, strlength - 1, font);
                                    }

                                    //indicate that this is a response field
                                    if (fieldRelation.Usage == 3)
                                    {
                                        // Usage 3 marks a response field. It is recorded in
                                        // ResponseFieldsDic, which WriteLine and the custom
                                        // formatters read to write per-user answers into the next
                                        // column.
                                        if (ResponseFieldsDic.ContainsKey(fieldRelation.FieldID))
                                        {
                                            ResponseFieldsDic[fieldRelation.FieldID] = fieldRelation;
                                        }
                                        else
                                        {
                                            ResponseFieldsDic.Add(fieldRelation.FieldID, fieldRelation);
                                        }
                                        // The extra column gets "All_<FieldID>" in key row 1 and
                                        // the same caption in row 3, in white, so the upload can
                                        // tell it apart.
                                        var cellName = DataSheet.Range[1, i + firstDataColumn + 1];
                                        cellName.Text = "All_" + column.FieldID;

                                        //write extra for each column  so can check on load
                                        var cellId = DataSheet.Range[rowAdd + 3, i + firstDataColumn + 1];
                                        //set Header style
                                        cellId.CellStyle.Font.Bold = true;

                                        cellId.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                                        cellId.CellStyle.Color = ColorTranslator.FromHtml(BackGroundColor);
                                        cellId.CellStyle.Font.Color = ExcelKnownColors.White;

                                        cellId.BorderAround(ExcelLineStyle.Thin, Color.FromArgb(128, 128, 128));
                                        cellId.Text = cName ?? captionName;
                                        WrapText(cellId, true);
                                        // Shifts every later column right by one. For columns
                                        // [Subject, F57 (response), Status], Subject lands in
                                        // column 2, F57 in 3, its answers in 4 and Status in 5.
                                        firstDataColumn++;
                                    }
                                }
                            }
                            else
                            {
                                Log.ServerLog.Error("CreateExcel -  TemplatesFields is null " + TemplatesFields);
                            }
                        }
                        #endregion
                    }
                    #endregion
                    Log.ServerLog.Debug("CreateExcel - Writing Info started");

                    // firstDataColumn now includes every response shift, so the Cols value stored
                    // in ReportInfo matches what GetWorkbook clears next time.
                    WriteInfo(workbook, InfoSheet, columns, items, firstDataColumn, id, additionalInfo, showViewID);

                    Log.ServerLog.Debug("CreateExcel - Writing Info finished");

                    #region write lines
                    // Starts with the number of main group headers. Sub-group headers are added
                    // inside the loop, and the total sizes the blank-row loop and the title and
                    // PDF ranges.
                    int groupsCount = isGroupExists ? mainSortValuesList.Count : 0;
                    int footersCount = 0;
                    // Data starts in row 4, after the key, title and caption rows. WriteLine can
                    // raise rowAdd through ref when a PDF row is split, which pushes all later
                    // lines down.
                    rowAdd = 4;
                    if (items.Count > 0)
                    {
                        Log.ServerLog.Debug($"CreateExcel - number of item: {items.Count}, number of groups: {groupsCount}");
                        // line counts every written line, including group headers, footers and
                        // items. The sheet row is always line plus rowAdd.
                        int line = 0;

                        #region write grouping header

                        // Group names for indexes 0 and 1 go into the header text of the main and
                        // sub grouping lines.
                        string groupName = GetGroupingName(0);
                        string subGroupName = GetGroupingName(1);
                        Log.ServerLog.Debug("CreateExcel - groupName: " + groupName);

                        //calculate main aggregates
                        CalcAggregates(columns, ref group);


                        // Fill colors for the main and sub grouping lines come from server
                        // settings, falling back to #808080 and #A6A6A6.
                        string mainGroupingColor = SettingsModal.Modal.GetServerSettings("ExcelEditableCellsBackground", "#808080");
                        string secondaryGroupingColor = SettingsModal.Modal.GetServerSettings("ExcelEditableCellsBackground", "#A6A6A6");

                        #region write grouping
                        // The keys are visited even without grouping. Then only the header and
                        // footer lines are skipped and the items are written directly.
                        foreach (var key in mainSortValuesList)
                        {
                            ExcelItemsGroup itemGrp = group.SubGrouping[key];

                            if (isGroupExists)
                            {
                                Log.ServerLog.Debug("CreateExcel - writing group: " + groupName);
                                // A main group's item count is the sum over its sub groups. Sub
                                // groups of 3 and 4 items give a header count of 7.
                                int subGroupingItemsSum = 0;
                                foreach (var subKey in itemGrp.SubGrouping.Keys)
                                {
                                    subGroupingItemsSum += itemGrp.SubGrouping[subKey].Items.Count;
                                }
                                // Grouping lines span from column 2 to columns.Count + 1. The
                                // Format flag from GetGroupingFormat decides whether the group
                                // name is shown.
                                WriteGroupingLine(line + rowAdd, columns.Count + 1, key, subGroupingItemsSum, groupName, 0, mainGroupingColor, ExcelLineStyle.Thick, "", GetGroupingFormat(0));
                                line++;
                            }

                            // Sub-group keys are copied so they can be sorted without touching the
                            // dictionary.
                            List<string> subSortValuesList = itemGrp.SubGrouping.Keys.Select(i => i).ToList();
                            //JSON numbers need custom sorting of '-1' string
                            subSortValuesList.Sort(
                                 delegate (string key1, string key2)
                                 {
                                     // The None key always sorts last and the other keys keep
                                     // their string order. For example, ["B", "None", "A"] becomes
                                     // ["A", "B", "None"].
                                     if (key1 == Common.Resources.Strings.None)
                                     {
                                         return 1;
                                     }
                                     else
                                     {
                                         if (key2 == Common.Resources.Strings.None)
                                         {
                                             return -1;
                                         }
                                         else
                                         {
                                             return key1.CompareTo(key2);
                                         }
                                     }
                                 });
                            foreach (var subKey in subSortValuesList)
                            {
                                // Each sub group holds the items to write. Without sub grouping
                                // the same loop still runs over the sub-group keys.
                                ExcelItemsGroup subGroupingItemsHolder = itemGrp.SubGrouping[subKey];
                                if (isSubGroupExists)
                                {
                                    Log.ServerLog.Debug("CreateExcel - writing group: " + subGroupName);
                                    // Sub-group headers are indented with two spaces and use a
                                    // double top border, against the thick border of the main
                                    // headers.
                                    WriteGroupingLine(line + rowAdd, columns.Count + 1, subKey, subGroupingItemsHolder.Items.Count, subGroupName, 1, secondaryGroupingColor, ExcelLineStyle.Double, "  ", GetGroupingFormat(1));
                                    line++;
                                    // Each sub-group header adds one line, so it is counted here
                                    // for the blank-row and range sizes later.
                                    groupsCount++;
                                }
                                foreach (var item in subGroupingItemsHolder.Items)
                                {
                                    Log.ServerLog.Debug("CreateExcel - writing group item for doc: " + item.DocID);
                                    // WriteLine may raise rowAdd when it splits a tall PDF row, so
                                    // the next line's row already includes that shift.
                                    WriteLine(columns, line, ref rowAdd, item, isPdf);
                                    line++;
                                }

                                // Sub-group footers need both a sub grouping and at least one
                                // aggregate for the group.
                                if (isSubGroupExists && isFooterExists)
                                {
                                    if (subGroupingItemsHolder.Aggregates != null && subGroupingItemsHolder.Aggregates.Count > 0)
                                    {
                                        Log.ServerLog.Debug("CreateExcel - writing footer for group: " + subGroupName);
                                        WriteFooterLine(line + rowAdd, columns.Count + 1, subGroupingItemsHolder.Aggregates,
                                            System.Drawing.Color.FromArgb(166, 166, 166), ExcelLineStyle.Double);
                                        footersCount++;
                                        line++;
                                    }
                                }
                            }
                            // The main group footer comes after all of its sub groups and uses a
                            // darker fill and a thick border.
                            if (isGroupExists && isFooterExists)
                            {
                                if (itemGrp.Aggregates != null && itemGrp.Aggregates.Count > 0)
                                {
                                    Log.ServerLog.Debug("CreateExcel - writing footer for group: " + groupName);
                                    WriteFooterLine(line + rowAdd, columns.Count + 1, itemGrp.Aggregates,
                                        System.Drawing.Color.FromArgb(128, 128, 128), ExcelLineStyle.Thick);
                                    footersCount++;
                                    line++;
                                }
                            }
                        }

                        // The grand-total footer is the last data line. It has a black fill and
                        // white text, and SetDefaultBackgroundToCells turns that text black for
                        // PDF.
                        if (isFooterExists)
                        {
                            Log.ServerLog.Debug("CreateExcel - writing footer for all items");
                            WriteFooterLine(line + rowAdd, columns.Count + 1, group.Aggregates, Color.Black, ExcelLineStyle.Thick, ExcelKnownColors.White);
                            footersCount++;
                            line++;
                        }
                        #endregion
                        Log.ServerLog.Debug("CreateExcel - finished writing group lines");

                        #endregion
                    }

                    //add empty lines
                    int newLineValue = -1;
                    if (format == ExportFormat.Excel)
                    {
                        // Excel exports get NumberOfNewLines empty rows for new entries after all
                        // written lines. With 10 items, 2 group headers, 3 footers and 5 new
                        // lines, i runs from 15 to 19.
                        for (int i = items.Count + groupsCount + footersCount; i < items.Count + NumberOfNewLines + groupsCount + footersCount; i++)
                        {
                            // New rows get negative DocIDs -1, -2 and so on, so they stay
                            // distinct. TemplateNameFormatter adds a template dropdown only for
                            // DocID < 1, and LOOKUPFormatter names ranges such as Field57__1.
                            Item item = new Item { DocID = newLineValue, Status = (int)StatusEnum.Save, DocType = (int)DocTypeEnum.Task };
                            Log.ServerLog.Debug("CreateExcel - writing excel line: " + item.DocID);
                            WriteLine(columns, i, ref rowAdd, item, isPdf);
                            newLineValue--;
                        }
                    }
                    Log.ServerLog.Debug("CreateExcel - finished writing excel lines");
                    // Counted after the Comment, UpdateStatus and optional AddToParemtItem columns
                    // were added.
                    int columnsTotalCount = columns.Count;

                    #region set headers AutoFilters

                    // The filter covers the caption row from column 1 to the column count.
                    DataSheet.AutoFilters.FilterRange = DataSheet.Range[titleRow, 1, titleRow, columnsTotalCount];
                    Log.ServerLog.Debug("CreateExcel - finished going through each cell");

                    // Freezing at row 4 keeps the key, title and caption rows in view while
                    // scrolling.
                    DataSheet.Range[titleRow + 1, 1].FreezePanes();
                    Log.ServerLog.Debug("CreateExcel - Freeze panes finished");

                    #endregion

                    #endregion

                    #endregion

                    #region export to file (excel)
                    // Excel saves the workbook and PDF converts it. For any other format value
                    // nothing is written, and the stream returns empty.
                    if (format != ExportFormat.Pdf)
                    {
                        if (format == ExportFormat.Excel)
                        {

                            // '@', '+' and '=' in the title become spaces. For example, "=Q1+Q2"
                            // becomes " Q1 Q2".
                            String safeReportTitle = reportTitle.Replace('@', ' ').Replace('+', ' ').Replace('=', ' ');

                            // A new file gets the title and logo header and repeats rows 2 and 3
                            // on every printed page. A reopened file already has that layout and
                            // only gets its title rewritten.
                            if (OldFile == null || OldFile.Length == 0)
                            {
                                ExportHelper.AddHeaderTitleAndLogo(DataSheet, workbook.IsRightToLeft, 2, items.Count + rowAdd + 1 + NumberOfNewLines + groupsCount + footersCount, 2, columns.Count + 1, safeReportTitle);
                                DataSheet.PageSetup.PrintTitleRows = "$2:$3";
                            }
                            else
                            {
                                ExportHelper.AddTitleToExcel(DataSheet, columns.Count + 1, 2, 2, workbook.IsRightToLeft, safeReportTitle);
                            }

                            // A2 now holds the title and is marked as a system cell after the
                            // title is written.
                            DataSheet.Range[2, 1].Text = NOT_FOR_EDIT;

                            // Saved in the XLS format into the result stream.
                            workbook.SaveAs(result, ExcelSaveType.SaveAsXLS);
                            Log.ServerLog.Debug("CreateExcel - workbook saved");
                        }
                    }
                    #endregion
                    #region export to pdf
                    else
                    {
                        // PDF rows are not meant for editing, so the editable fill is reset to
                        // white over the data rows. Blank rows are not counted, since PDF has
                        // none.
                        SetDefaultBackgroundToCells(items.Count + 3 + groupsCount + footersCount, columns.Count + 1, isFooterExists);
                        // The workbook is converted with the page orientation, the current date
                        // text, the title and the principal's name, and the PDF is written into
                        // result.
                        ExportHelper.SaveExcelToPdfStream(workbook, Design.PageOrientation, GetDateTimeFormat(DateTime.Now), reportTitle, Principal.PrincipalName, ref result);

                        Log.ServerLog.Debug("CreateExcel - pdf saved");
                    }
                    #endregion

                    // The workbook and engine are released before the temp file is deleted, so the
                    // file is no longer held open.
                    workbook.Close();
                    _excelEngine.Dispose();

                    #region delete temp file

                    // tempFilePath is set only when GetWorkbook took the conversion path.
                    // Otherwise this step does nothing.
                    if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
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

                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed. The caller gets whatever the stream holds,
                // possibly empty.
                Log.ServerLog.Error("Failed creating excel report!!!", ex);
            }
            return result;
        }

        
        /// <summary>
        /// adds created by to the excel file
        /// </summary>
        /// <param name="columnsCount"></param>
        /// <param name="isRtl"></param>
        /// <param name="lastLine"></param>
        private void AddCreatedByToExcel(int columnsCount, bool isRtl, int lastLine)
        {
            // Writes "Created by: <principal name>" into the right half of row lastLine. With 10
            // columns it merges columns 6 to 10, and for right-to-left it is aligned to the left
            // so it stays at the sheet's outer edge.
            Log.ServerLog.Debug("Adding created by to excel file");

            var labelRange = DataSheet.Range[lastLine, (columnsCount / 2) + 1, lastLine, columnsCount];
            labelRange.Merge();
            labelRange.CellStyle.Font.Size = 10;
            labelRange.CellStyle.VerticalAlignment = ExcelVAlign.VAlignTop;
            labelRange.CellStyle.HorizontalAlignment = isRtl ? ExcelHAlign.HAlignLeft : ExcelHAlign.HAlignRight;
            labelRange.Text = String.Format("{0}: {1}", Common.Resources.Strings.CreatedBy, Principal.PrincipalName);
            labelRange.RowHeight = 15;
        }

        /// <summary>
        /// adds created on to the excel file
        /// </summary>
        /// <param name="columnsCount"></param>
        /// <param name="isRtl"></param>
        private void AddCreatedOnToExcel(int columnsCount, bool isRtl)
        {
            Log.ServerLog.Debug("Adding created on to excel file");

            // Inserts a new row 3, which pushes the captions and every data row down by one, then
            // fills its right half with the creation time.
            DataSheet.InsertRow(3);

            // columnsCount / 2 + 1 is integer division. For 7 columns the label spans columns 4 to
            // 7.
            var labelRange = DataSheet.Range[3, columnsCount / 2 + 1, 3, columnsCount];
            labelRange.Merge();
            labelRange.CellStyle.Font.Size = 10;
            labelRange.CellStyle.VerticalAlignment = ExcelVAlign.VAlignTop;
            labelRange.CellStyle.HorizontalAlignment = isRtl ? ExcelHAlign.HAlignLeft : ExcelHAlign.HAlignRight;
            labelRange.Text = String.Format("{0}: {1}", Common.Resources.Strings.CreatedOn, GetDateTimeFormat(DateTime.Now));
            labelRange.RowHeight = 15;
        }

        /// <summary>
        /// adds the images to the excel file
        /// </summary>
        /// <param name="columnsCount"></param>
        private void AddLogoImageToExcel(int columnsCount)
        {
            // The logo goes in the right half of row 2. The merged range is later used to set the
            // row height.
            var imageRange = DataSheet.Range[2, (columnsCount / 2) + 1, 2, columnsCount];
            imageRange.Merge();
            var imagePath = "";
            // To support multiple delegates
            if (!AppDomain.CurrentDomain.BaseDirectory.Contains("SelraNiaServer\\"))
                imagePath = AppDomain.CurrentDomain.BaseDirectory + @"../SelraNia.Server.WebApp/Images";
            else
                imagePath = AppDomain.CurrentDomain.BaseDirectory.Substring(0, AppDomain.CurrentDomain.BaseDirectory.IndexOf("SelraNiaServer\\")) + @"SelraNiaServer/WebServer/Web/Images";
            Log.ServerLog.Debug(String.Format("Getting Logo image from path {0}", imagePath));

            if (Directory.Exists(imagePath))
            {
                // Takes the first file whose name starts with "SelraNia.", whatever its extension.
                var imageFiles = Directory.GetFiles(imagePath, "SelraNia.*");
                if (imageFiles.Length > 0)
                {
                    System.IO.FileInfo imageFile = new System.IO.FileInfo(imageFiles[0]);
                    System.Drawing.Image image = null;
                    int imageHeight = 0;

                    if (imageFile.Exists)
                    {
                        Log.ServerLog.Debug("Logo image exists, inserting to excel");
                        image = System.Drawing.Image.FromFile(imageFile.FullName);
                        imageHeight = image.Height;
                        // The picture is anchored at row 2 in the last column, and the row is made
                        // as tall as the image.
                        DataSheet.Pictures.AddPicture(2, columnsCount, image);
                        imageRange.RowHeight = imageHeight;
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
                Log.ServerLog.Debug(String.Format("Couldn't find directoy {0}, not inserting image to excel", imagePath));
            }
        }

        /// <summary>
        /// adds the title and the logo to the excel file
        /// </summary>
        /// <param name="columnsCount"></param>
        /// <param name="isRtl"></param>
        /// <param name="reportTitle"></param>
        private void AddTitleToExcel(int columnsCount, bool isRtl, string reportTitle)
        {
            // Writes the report title bold, underlined and size 15 into the left part of row 2,
            // next to the right-half logo. With 10 columns it spans columns 1 to 4.
            Log.ServerLog.Debug(String.Format("Adding title '{0}' to excel file", reportTitle));

            var titleRange = DataSheet.Range[2, 1, 2, (columnsCount / 2) - 1];
            titleRange.Merge();
            titleRange.CellStyle.Font.Size = 15;
            titleRange.CellStyle.Font.Bold = true;
            titleRange.CellStyle.Font.Underline = ExcelUnderline.Single;
            titleRange.CellStyle.VerticalAlignment = ExcelVAlign.VAlignTop;
            titleRange.CellStyle.HorizontalAlignment = isRtl ? ExcelHAlign.HAlignRight : ExcelHAlign.HAlignLeft; //HorizintalAlignment is opposite to First Row (is my assumption)
            titleRange.Text = reportTitle;
        }

        /// <summary>
        /// setting the default background of the cells in the excel file instead of the editable background
        /// </summary>
        /// <param name="rowNumber"></param>
        /// <param name="columnNumber"></param>
        /// <param name="isFooterExists"></param>
        private void SetDefaultBackgroundToCells(int rowNumber, int columnNumber, bool isFooterExists)
        {
            Log.ServerLog.Debug("Resetting cells background to white in Excel file");

            try
            {
                // Rows 4 to rowNumber are the data rows, whose fills would otherwise show the
                // editable color in the PDF.
                var range = DataSheet.Range[4, 1, rowNumber, columnNumber];
                range.CellStyle.Color = System.Drawing.Color.White;
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("error in SetDefaultBackgroundToCells", ex);
            }

            try
            {
                // The grand-total footer has white text on black. Once its fill turns white the
                // text must turn black to stay visible. This assumes the footer is row rowNumber.
                if (isFooterExists)
                {
                    //Setting Footer to Black
                    var footerRange = DataSheet.Range[rowNumber, 1, rowNumber, columnNumber];
                    footerRange.CellStyle.Font.Color = ExcelKnownColors.Black;
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("error in SetDefaultBackgroundToCells - could not set Footer color", ex);
            }

        }

        /// <summary>
        /// this methos adds provides a fix for the pdf file page breaks
        /// </summary>
        /// <param name="bodyHeight"></param>
        /// <param name="headerCellRowIndex"></param>
        /// <param name="rowCount"></param>
        /// <param name="columnCount"></param>
        private void AddPageBreaksToDataSheet(float bodyHeight, int headerCellRowIndex, int rowCount, int columnCount)
        {
            Log.ServerLog.Debug("Adding page breaks to Excel file");

            // Walks the rows and sums their heights rounded up. When the sum passes bodyHeight it
            // starts a new page and repeats the rows above.
            int rowindex = 1;
            IRange headerRange = DataSheet.Range[headerCellRowIndex, 1, headerCellRowIndex, columnCount + 1];
            IRange footerRange = DataSheet.Range[headerCellRowIndex - 1, 1, headerCellRowIndex - 1, columnCount + 1];

            double totalrowheight = 0;
            int lastPageBreak = 1;
            while (rowindex <= rowCount)
            {
                IRange row = DataSheet.Range[rowindex, 1];
                totalrowheight = totalrowheight + Math.Ceiling(row.RowHeight);

                // The lastPageBreak check stops a second break at the row just broken, since
                // rowindex does not advance after a break.
                if (totalrowheight > bodyHeight && lastPageBreak != rowindex)
                {
                    Log.ServerLog.Debug($"Adding page break in line {rowindex}");
                    // The page break goes before the current row. Two rows are then inserted
                    // there.
                    DataSheet.HPageBreaks.Add(DataSheet.Range["A" + rowindex]);
                    DataSheet.InsertRow(rowindex);
                    headerRange.CopyTo(DataSheet.Range[rowindex, 1, rowindex, columnCount + 1], ExcelCopyRangeOptions.All);
                    DataSheet.Range[rowindex, 1].RowHeight = headerRange.RowHeight;

                    // The second insert pushes the copied header down. The result at the break is
                    // a copy of the row above the header, then the header copy, then the original
                    // row.
                    DataSheet.InsertRow(rowindex);
                    footerRange.CopyTo(DataSheet.Range[rowindex, 1, rowindex, columnCount + 1], ExcelCopyRangeOptions.All);
                    DataSheet.Range[rowindex, 1].RowHeight = footerRange.RowHeight;

                    // After a break the count restarts and rowCount grows by the two inserted
                    // rows. The loop then measures again from the inserted rows. With bodyHeight
                    // 100 and rows of 30, rows 1 to 3 sum to 90 and row 4 reaches 120, so the
                    // break comes before row 4.
                    totalrowheight = 0;
                    rowCount = rowCount + 2;
                    lastPageBreak = rowindex;
                }
                else
                {
                    rowindex++;
                }
            }
        }

        /// <summary>
        /// inserting footer to each pdf page
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="pdfDoc"></param>
        /// <param name="isRtl"></param>
        private void InsertPDFPagesFooter(ref ExcelToPdfConverterSettings settings, PdfDocument pdfDoc, bool isRtl)
        {
            // Builds a 30-point footer band drawn on every PDF page: the creator's name on one
            // side and a page counter in the middle.
            Log.ServerLog.Debug("Inserting Footer to PDF file");

            var docStringFormat = new PdfStringFormat();
            docStringFormat.RightToLeft = true;
            // {0} is filled with the page number and {1} with the page count. The Hebrew text used
            // for he-IL keeps the same two placeholders.
            String footerString = "Page {0} of {1}";
            //if it is hebrew switch the alignment and the footer text
            if (Delegate != null)
            {
                if (Delegate.Lang == "he-IL")
                {
                    Log.ServerLog.Debug("Delegate Lang is RTL, formatting PDF footer strings");
                    docStringFormat.Alignment = PdfTextAlignment.Right;
                    footerString = "{1} ךותמ {0} דומע";
                }
            }
            else
            {
                if (Principal.Lang == "he-IL")
                {
                    Log.ServerLog.Debug("Principal Lang is RTL, formatting PDF footer strings");
                    docStringFormat.Alignment = PdfTextAlignment.Right;
                    footerString = "{1} ךותמ {0} דומע";
                }
            }

            // Create PDF page template e.l footer.
            Rectangle zero = new Rectangle(0, 0, (int)pdfDoc.PageSettings.Width, 30);
            PdfPageTemplateElement footer = new PdfPageTemplateElement(zero);

            //Add created by
            Log.ServerLog.Debug($"Inserting created by {Principal.PrincipalName} to footer");
            // The creator text sits in a 150-point box, 10 to 160 from the left for right-to-left,
            // otherwise 170 to 10 from the right edge.
            footer.Graphics.DrawString(
                Common.Resources.Strings.CreatedBy+": " + Principal.PrincipalName,
                new PdfTrueTypeFont(new System.Drawing.Font("Tahoma", 10), true),
                     new PdfSolidBrush(Color.Black),
                     RectangleF.FromLTRB(
                     isRtl ? 10 : (int)pdfDoc.PageSettings.Width - 170,
                     0,
                     isRtl ? 160 : (int)pdfDoc.PageSettings.Width - 10,
                     30), docStringFormat);


            Log.ServerLog.Debug("Inserting paging to footer");
            PdfPageNumberField pageNumber = new PdfPageNumberField(
                new PdfTrueTypeFont(new System.Drawing.Font("Tahoma", 10), true),
            new PdfSolidBrush(Color.Black));

            PdfPageCountField count = new PdfPageCountField(new PdfTrueTypeFont(new System.Drawing.Font("Tahoma", 10), true),
                new PdfSolidBrush(Color.Black));
            PdfCompositeField compositeField = new PdfCompositeField(
                new PdfTrueTypeFont(new System.Drawing.Font("Tahoma", 10), true),
                new PdfSolidBrush(Color.Black),
                footerString,
                pageNumber,
                count);

            //Set the position
            compositeField.Bounds = RectangleF.FromLTRB((int)pdfDoc.PageSettings.Width / 2 - 50, 0, (int)pdfDoc.PageSettings.Width / 2 + 50, 30);
            compositeField.Draw(footer.Graphics);


            //Set the template element as template bottom.
            settings.TemplateDocument.Template.Bottom = footer;
        }

        /// <summary>
        /// Inserting header to each pdf page
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="reportTitle"></param>
        /// <param name="pdfDoc"></param>
        /// <param name="isRtl"></param>
        private void InsertPDFPagesHeader(ref ExcelToPdfConverterSettings settings, string reportTitle, PdfDocument pdfDoc, bool isRtl)
        {
            // Builds the header band for every PDF page: the logo, the creation time below it and
            // the report title. The band height follows the logo height.
            Log.ServerLog.Debug("Inserting Header to PDF file");

            #region Logo Handling
            // Same logo search as the Excel path: the images folder found from the base directory,
            // and the first "SelraNia.*" file.
            var imagePath = "";
            // To support multiple delegates
            if (!AppDomain.CurrentDomain.BaseDirectory.Contains("SelraNiaServer\\"))
                imagePath = AppDomain.CurrentDomain.BaseDirectory + @"../SelraNia.Server.WebApp/Images";
            else
                imagePath = AppDomain.CurrentDomain.BaseDirectory.Substring(0, AppDomain.CurrentDomain.BaseDirectory.IndexOf("SelraNiaServer\\")) + @"SelraNiaServer/WebServer/Web/Images";
            Log.ServerLog.Debug(String.Format("Getting Logo image from path {0}", imagePath));

            System.Drawing.Image image = null;
            int imageHeight = 0;
            int imageWidth = 0;
            PdfImage pdfImage = null;

            if (Directory.Exists(imagePath))
            {
                var imageFiles = Directory.GetFiles(imagePath, "SelraNia.*");
                if (imageFiles.Length > 0)
                {
                    System.IO.FileInfo imageFile = new System.IO.FileInfo(imageFiles[0]);

                    if (imageFile.Exists)
                    {
                        Log.ServerLog.Debug("Logo image exists, inserting to header");
                        image = System.Drawing.Image.FromFile(imageFile.FullName);
                        pdfImage = new PdfBitmap(image);
                        imageHeight = pdfImage.Height;
                        imageWidth = pdfImage.Width;
                    }
                    else
                    {
                        Log.ServerLog.Debug("Logo image doesn't exist, no need inserting to header");
                    }
                }
                else
                {
                    Log.ServerLog.Debug("Logo image doesn't exist, no need inserting to header");
                }

            }
            else
            {
                Log.ServerLog.Debug(String.Format("Couldn't find directoy {0}, not inserting image to PDF", imagePath));
            }

            // Create PDF page template for header.
            Rectangle zero = new Rectangle(0, 0, (int)pdfDoc.PageSettings.Width, imageHeight + 15);
            PdfPageTemplateElement header = new PdfPageTemplateElement(zero);

            //Add graphics to the template.
            if (pdfImage != null)
            {
                // The logo goes to the left edge for right-to-left, otherwise flush against the
                // right edge.
                header.Graphics.DrawImage(pdfImage, isRtl ? 0 : (int)pdfDoc.PageSettings.Width - imageWidth, 0, pdfImage.Width, pdfImage.Height);
            }
            #endregion


            #region time Stamp
            var docStringFormat = new PdfStringFormat();
            docStringFormat.RightToLeft = true;
            //if it is hebrew switch the alignment
            if (Delegate != null)
            {
                if (Delegate.Lang == "he-IL")
                {
                    Log.ServerLog.Debug("Delegate Lang is RTL, formatting PDF header strings");
                    docStringFormat.Alignment = PdfTextAlignment.Right;
                }
            }
            else
            {
                if (Principal.Lang == "he-IL")
                {
                    Log.ServerLog.Debug("Principal Lang is RTL, formatting PDF header strings");
                    docStringFormat.Alignment = PdfTextAlignment.Right;
                }
            }

            // The creation time sits in the 15-point strip just under the logo, on the same side
            // rules as the footer's creator text.
            Log.ServerLog.Debug("Inserting Creation DateTime to header");
            //Add creation date
            header.Graphics.DrawString(
                Common.Resources.Strings.CreatedOn + ": " + GetDateTimeFormat(DateTime.Now),
                new PdfTrueTypeFont(new System.Drawing.Font("Tahoma", 10), true),
                     new PdfSolidBrush(Color.Black),
                     RectangleF.FromLTRB(
                     isRtl ? 10 : (int)pdfDoc.PageSettings.Width - 170,
                     imageHeight,
                     isRtl ? 160 : (int)pdfDoc.PageSettings.Width - 10,
                     imageHeight + 15), docStringFormat);
            #endregion

            #region Title
            Log.ServerLog.Debug(String.Format("Inserting report name '{0}' to header", reportTitle));
            // The title takes the half of the page opposite the logo. On an 842-wide page that is
            // 10 to 421 for left-to-right and 421 to 832 for right-to-left.
            header.Graphics.DrawString(
                reportTitle,
                new PdfTrueTypeFont(new System.Drawing.Font("Tahoma", 12, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline), true),
                     new PdfSolidBrush(Color.Black),
                     RectangleF.FromLTRB(
                     isRtl ? pdfDoc.PageSettings.Width / 2 : 10,
                     10,
                     isRtl ? pdfDoc.PageSettings.Width - 10 : pdfDoc.PageSettings.Width / 2,
                     imageHeight + 15), docStringFormat);
            #endregion

            //Set the template element as template top.
            settings.TemplateDocument.Template.Top = header;
        }

        /// <summary>
        /// A fix for the need that sometimes the file in pdf is wider than the page itself
        /// </summary>
        /// <param name="pdfDoc"></param>
        /// <param name="columnsCount"></param>
        /// <param name="rowCount"></param>
        private void ResizeColumnsToFitPdfWidth(PdfDocument pdfDoc, int columnsCount, int rowCount)
        {
            Log.ServerLog.Debug("Resizing columns to fit PDF page width");

            // Scales the sheet down only when its total column width is wider than the PDF page.
            var pageWidth = pdfDoc.PageSettings.Size.Width;
            double totalcolumnwidth = 0;
            int countColumnSet = 0;
            // Only columns with a positive width are summed, so hidden columns add nothing.
            for (int i = 1; i <= columnsCount; i++)
            {
                IRange colrange = DataSheet.Range[1, i];
                double colwidth = colrange.ColumnWidth;
                if (colwidth > 0)
                {
                    countColumnSet++;
                    totalcolumnwidth = totalcolumnwidth + colwidth;
                }
            }
            double tcwp = DataSheet.ColumnWidthToPixels(totalcolumnwidth);
            // Ratio of sheet width in pixels to page width. For example, 1200 pixels on a 595 page
            // gives about 2.01, so a width of 30 becomes about 14.9 and a 10-point font about 5.0.
            var resizex = tcwp / (pageWidth + 0.5);

            if (resizex > 1)
            {
                Log.ServerLog.Debug($"Resizing columns needed, current total columns width: {tcwp}, PDF page width: {pageWidth}");
                // Widths are divided for one column past columnsCount, and the font size shrinks
                // over the same columns.
                for (int i = 1; i <= columnsCount + 1; i++)
                {
                    var colrange = DataSheet.Range[1, i];
                    colrange.ColumnWidth = colrange.ColumnWidth / resizex;
                }

                var allrange = DataSheet.Range[1, 1, rowCount, columnsCount + 1];
                allrange.CellStyle.Font.Size = allrange.CellStyle.Font.Size / resizex;
            }
            else
            {
                Log.ServerLog.Debug($"Resizing columns not needed, current total columns width: {tcwp}, PDF page width: {pageWidth}");
            }
        }
        #endregion 
        #region page margins and orientaions
        /// <summary>
        /// sets the pages properties
        /// </summary>
        /// <param name="pageOrientation"></param>
        private void SetDataSheetPageProperties(PageOrientationEnum pageOrientation)
        {
            // Portrait is used for anything other than Landscape. Top and bottom margins are zero,
            // leaving the most room for the PDF header and footer templates.
            Log.ServerLog.Debug($"Setting DataSheet page properties: Top: {0}, Bottom: {0}, Left: {0.25}, Right: {0.25}, Orientation: {pageOrientation}");

            //Sets the page setup properties.
            DataSheet.PageSetup.Orientation = pageOrientation == PageOrientationEnum.Landscape ? ExcelPageOrientation.Landscape : ExcelPageOrientation.Portrait;
            DataSheet.PageSetup.BottomMargin = 0.0;
            DataSheet.PageSetup.LeftMargin = 0.25;
            DataSheet.PageSetup.RightMargin = 0.25;
            DataSheet.PageSetup.TopMargin = 0.0;
        }
        #endregion
        #region write a line
        /// <summary>
        /// Writes a grouping line to the excel file
        /// </summary>
        /// <param name="line"></param>
        /// <param name="columnCount"></param>
        /// <param name="key"></param>
        /// <param name="count"></param>
        /// <param name="groupName"></param>
        /// <param name="index"></param>
        /// <param name="color"></param>
        /// <param name="lineStyle"></param>
        /// <param name="indentation"></param>
        /// <param name="Format"></param>
        private void WriteGroupingLine(int line, int columnCount, string key, int count, string groupName, int index, string color, ExcelLineStyle lineStyle, string indentation = "", bool Format = false)
        {
            // Writes one merged, colored header line for a group. Column 1 is marked NOT_FOR_EDIT
            // so the upload skips this row.
            string value = GetGroupingValue(key, index);

            DataSheet.Range[line, 1].Text = NOT_FOR_EDIT;
            IRange cell = DataSheet.Range[line, 2, line, columnCount];
            // With Format false the text is "{indent}{group}: {value} - {items label}: {count}",
            // for example "  Status: Open - <items label>: 7". With Format true only "{value} -
            // {items label}: {count}" is shown.
            cell.Text = String.Format(Format ? "{2} - {3}: {4}" : "{0}{1}: {2} - {3}: {4}", indentation, groupName, value, Common.Resources.Strings.NumberOfItems, count.ToString());
            cell.Merge();

            SetCellStyle(cell, true, false);

            cell.CellStyle.Font.Bold = true;
            cell.CellStyle.Color = ColorTranslator.FromHtml(color);
            cell.CellStyle.Font.Color = ExcelKnownColors.Black;
            // Only the top edge gets the given style, so main groups (Thick) and sub groups
            // (Double) look different.
            cell.Borders[ExcelBordersIndex.EdgeTop].LineStyle = lineStyle;
            cell.Borders.Color = ExcelKnownColors.Black;
        }

        /// <summary>
        /// Writes a footer line and places each aggregate in its own column. Column 1 is marked
        /// NOT_FOR_EDIT so the upload skips the row.
        /// </summary>
        private void WriteFooterLine(int line, int columnCount, List<Shared.Web.Common.Entities.ExcelAggregateItem> aggregates, System.Drawing.Color color, ExcelLineStyle lineStyle, ExcelKnownColors textColor = ExcelKnownColors.Black)
        {
            var firstDataColumn = 2;

            DataSheet.Range[line, 1].Text = NOT_FOR_EDIT;
            var cell = DataSheet.Range[line, 2, line, columnCount];

            SetCellStyle(cell);
            cell.CellStyle.Font.Bold = true;
            cell.CellStyle.Color = color;
            cell.CellStyle.Font.Color = textColor;
            cell.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = lineStyle;
            cell.Borders.Color = ExcelKnownColors.Black;
            foreach (var item in aggregates)
            {
                // An aggregate's ColumnIndex is counted from the first data column. Index 3 lands
                // in sheet column 5.
                IRange cell2 = DataSheet.Range[line, item.ColumnIndex + firstDataColumn, line, item.ColumnIndex + firstDataColumn];

                // Several aggregates on one column are joined with ", ". Sum 40 then Avg 8 give
                // "Sum: 40, Avg: 8" when both have titles.
                string newValue = cell2.Text != null ? cell2.Text : "";
                string stringToAdd = (System.String.IsNullOrEmpty(newValue) ? "" : ", ");
                newValue = newValue + stringToAdd + (String.IsNullOrEmpty(item.Title) ? "" : item.Title + ": ") + item.Value;

                cell2.Text = newValue;

                WrapText(cell2);
            }
        }

        /// <summary>
        /// Writes a line to the excel file
        /// </summary>
        /// <param name="columns"></param>
        /// <param name="line"></param>
        /// <param name="rowAdd"></param>
        /// <param name="item"></param>
        /// <param name="isPdf"></param>
        private void WriteLine(List<ColumnItem> columns, int line, ref int rowAdd, Item item, bool isPdf = false)
        {
            // Writes one item into a sheet row, one cell per column. Parent fields go to
            // HandleParentField, custom fields (FieldID > 0) go to CustomFormatDic by data type,
            // and the rest go to FormatDic by column name. Columns matching none of these stay
            // empty but are still styled.
            int maxRowHeightMerge = 0;
            int firstDataColumn = 2;

            for (int i = 0; i < columns.Count; i++)
            {
                ColumnItem column = columns[i];
                // firstDataColumn here starts at 2 and follows the same response-field shifts as
                // the header loop, so each value lands under its caption.
                IRange cell = DataSheet.Range[line + rowAdd, i + firstDataColumn];
                double originalRowHeight = cell.RowHeight;
                // The text is reset first, so a reopened file or an earlier value cannot leak into
                // the cell.
                cell.Text = "";
                WrapText(cell);
                string columnName = column.Name;
                if (column.Type == ColumnEnum.ParentField)
                {
                    //bring value from the parent items
                    HandleParentField(DataSheet, cell, item, line + rowAdd, column);
                }
                else if (column.FieldID > 0)
                {
                    //bring value from the custom field
                    FieldDataTypeEnum dataType = (FieldDataTypeEnum)column.DataType;

                    // Data types missing from CustomFormatDic are skipped entirely, and the cell
                    // stays empty.
                    if (CustomFormatDic.ContainsKey(dataType))
                    {
                        CustomFormatDic[dataType](DataSheet, cell, item, line + rowAdd, column);
                        Field field = TemplatesFields.FieldsDic.ContainsKey(column.FieldID) ? TemplatesFields.FieldsDic[column.FieldID] : null;
                        if (field != null)
                        {
                            long parentID = 0;
                            Int64.TryParse(field.Extra, out parentID);
                            // Read-only fields, and date fields whose Extra parses as a positive
                            // number, are shown white instead of editable.
                            if (field.IsReadOnly || (field.DataType == (int)FieldDataTypeEnum.DateTime && parentID > 0))
                            {
                                ShowForEdit(cell, false);
                            }
                        }
                    }
                }
                else if (FormatDic.ContainsKey(columnName))
                {
                    //bring normal field from the item
                    try
                    {
                        // Errors in a system-field formatter are logged per cell so that one bad
                        // value does not stop the export.
                        FormatDic[columnName](DataSheet, cell, item, line + rowAdd, column);
                    }
                    catch (Exception ex)
                    {
                        Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name}", ex);
                    }

                }

                // A response field's formatter wrote the answers into the next column, so later
                // columns start one further right.
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {
                    firstDataColumn++;
                }

                SetCellStyle(cell, true, false);
                if (isPdf)
                {
                    bool mergeCancel = false;
                    int mergeRowAdd = 0;

                    // For PDF only: 409.5 points is Excel's maximum row height. When a cell has
                    // grown to that height, its text is split across the rows below until it fits,
                    // or until a split fails.
                    while (cell.RowHeight > originalRowHeight && (cell.RowHeight == 409.5) && !mergeCancel)
                    {
                        Log.GetLog().Debug("Maximum row height reached, calculating number of merges");

                        try
                        {
                            string remainingText = cell.Text;

                            // Counts display lines: a piece no longer than the column width counts
                            // as one line, and a longer piece counts one line per ColumnWidth
                            // characters. With width 40, a 100-character paragraph counts as 3.
                            string[] pieces = cell.Text.Split(new string[] { "\n" }, StringSplitOptions.None);

                            string currentText = "";
                            int currentTextRowCount = 0;
                            foreach (var piece in pieces)
                            {

                                // 32 lines stay in the current cell, and the rest moves to the row
                                // below.
                                if (currentTextRowCount >= 32)
                                {
                                    remainingText = remainingText.Substring(currentText.Length);
                                    mergeRowAdd = mergeRowAdd + 1;

                                    break;
                                }

                                if (piece.Length <= cell.ColumnWidth)
                                {
                                    currentText = currentText + piece + "\n";
                                    currentTextRowCount++;
                                    continue;
                                }

                                var tempPiece = piece;
                                bool breakMe = false;

                                while (tempPiece.Length > cell.ColumnWidth)
                                {
                                    String subPiece = "";
                                    String cutPiece = tempPiece.Substring(0, (int)cell.ColumnWidth);
                                    tempPiece = tempPiece.Substring((int)cell.ColumnWidth);
                                    subPiece += cutPiece;
                                    currentTextRowCount++;
                                    if (currentTextRowCount >= 32)
                                    {
                                        // When the limit is hit inside a long piece, the cut
                                        // happens at the last space of the current chunk so a word
                                        // is not split.
                                        currentText += subPiece.Substring(0, subPiece.LastIndexOf(" "));
                                        remainingText = remainingText.Substring(currentText.Length);
                                        mergeRowAdd = mergeRowAdd + 1;
                                        breakMe = true;
                                        break;
                                    }
                                    currentText += subPiece;
                                }

                                if (breakMe)
                                {
                                    break;
                                }

                                if (!String.IsNullOrWhiteSpace(tempPiece))
                                {
                                    currentText = currentText + tempPiece + "\n";
                                    currentTextRowCount++;
                                    continue;
                                }
                            }

                            cell.Text = currentText;
                            SetCellStyle(cell, true, false);
                            // The remainder goes into the cell mergeRowAdd rows below. The loop
                            // then checks that cell's height, so very long text can spread over
                            // several rows.
                            cell = DataSheet.Range[line + rowAdd + mergeRowAdd, i + firstDataColumn];
                            originalRowHeight = cell.RowHeight;
                            cell.Text = remainingText;
                            SetCellStyle(cell, true, false);
                        }
                        catch (Exception ex)
                        {
                            // A failure while splitting is logged and stops further splitting for
                            // this cell, so the loop cannot repeat forever.
                            Log.GetLog().Error($"Error calculating number of merges needed for row: {cell.Row} column: {cell.Column}", ex);
                            mergeCancel = true;
                        }

                    }
                    // mergeRowAdd counts the splits. Adding one turns it into the number of rows
                    // used, so one split uses 2 rows.
                    if (mergeRowAdd > 0)
                    {
                        mergeRowAdd++;
                    }
                    if (maxRowHeightMerge < mergeRowAdd)
                    {
                        maxRowHeightMerge = mergeRowAdd;
                    }
                }
            }

            // The item is passed through ClearData right before it is serialized, so only the
            // result of that call is stored in column 1.
            ClearData(item);
            //empty item is it the new line and not for the first lines adding
            string excelData = JSONHelper.ToJSONReadOnly(item);

            if (CompatibilityMode)
            {
                ExcelItemOld excelItemOld = ExportHelper.ConvertItemToOldExcelItem(item);
                excelData = JSONHelper.ToJSONReadOnly(excelItemOld);
            }

            IRange docCell = DataSheet.Range[line + rowAdd, 1];
            // Column 1 holds the row's JSON, which the upload reads back. New rows also get JSON,
            // with their negative DocIDs.
            docCell.Value = excelData;

            // Every column of a split item is restyled over all its rows, with the inner top and
            // bottom borders removed so the rows look like one tall cell.
            if (maxRowHeightMerge > 0 && isPdf)
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    var column = columns[i];

                    for (int j = 0; j < maxRowHeightMerge; j++)
                    {
                        IRange cell = DataSheet.Range[line + rowAdd + j, i + firstDataColumn];
                        SetCellStyle(cell, true, false);

                        if (j > 0)
                        {
                            cell.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.None;
                        }

                        if (j < maxRowHeightMerge - 1)
                        {
                            cell.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.None;
                        }
                            
                    }
                }
                // Later lines move down by maxRowHeightMerge rows. Because rowAdd is passed by
                // ref, CreateExcel sees the shift.
                rowAdd = rowAdd + maxRowHeightMerge;

            }
        }
        
        /// <summary>
        /// forsing wrap even only for one cell called forceWrap
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="forceWrap"></param>
        private void WrapText(IRange cell, bool forceWrap = false)
        {
            //performance issue with big number of cell do not wrap - only for not big files
            if (itemsCount < 500 | forceWrap)
            {
                // With 500 or more items only forced calls wrap, as the comment above notes, so
                // 499 items wrap every cell and 500 wrap only headers. The single '|' evaluates
                // both sides, which changes nothing for two bools.
                try
                {
                    cell.WrapText = true;
                }
                catch (Exception ex)
                {
                    Log.ServerLog.Error($"WrapText is not working cells:{cell.AddressGlobal}", ex);
                }
            }
        }

        #endregion
        #region write info sheet
        /// <summary>
        /// Writes the infosheet
        /// </summary>
        /// <param name="workbook"></param>
        /// <param name="infoSheet"></param>
        /// <param name="columns"></param>
        /// <param name="items"></param>
        /// <param name="cellAdd"></param>
        /// <param name="id"></param>
        /// <param name="additionalInfo"></param>
        /// <param name="showViewID"></param>
        private void WriteInfo(IWorkbook workbook, IWorksheet infoSheet, List<ColumnItem> columns, List<Item> items, int cellAdd, long id, string additionalInfo, bool showViewID)
        {
            // Writes the hidden Info sheet: ReportInfo JSON in A1, an optional view ID in B1,
            // additionalInfo in B2, then from column C one two-column block per lookup list and
            // per lookup or multiline custom field.
            Dictionary<long, FieldsRelation> requiresDic = new Dictionary<long, FieldsRelation>();
            List<ExcelField> keyValues = new List<ExcelField>();
            // One ExcelField per column records its key, data type, required flag and Extra, so an
            // upload can parse each column.
            columns.ForEach(i =>
            {
                string fieldName = i.FieldID == -1 ? i.Name : i.FieldID.ToString();
                if (i.Name == "TO" || i.Name == "CC")
                {
                    // TO and CC become UserLookup on the caller's ColumnItem itself, so the change
                    // is visible after this call.
                    i.DataType = (int)FieldDataTypeEnum.UserLookup;
                }

                bool fieldRequired = false;
                bool fieldUserAdded = false;
                string extra = "";
                // Required and Extra are filled only for custom fields when there are items, and
                // come from the first item's template.
                if (i.FieldID != -1 && items.Count > 0)
                {
                    FieldsRelation fieldRelation = TemplatesFields.GetFieldsRelation(items[0].Template.ID, i.FieldID);
                    if (fieldRelation != null)
                    {
                        fieldRequired = fieldRelation.Required;
                    }
                    if (TemplatesFields.Fields != null)
                    {
                        if (TemplatesFields.FieldsDic.ContainsKey(i.FieldID))
                        {
                            extra = TemplatesFields.FieldsDic[i.FieldID].Extra;
                        }
                    }
                }
                // Value holds the data type as its integer string.
                keyValues.Add(new ExcelField { Key = fieldName, Value = i.DataType.ToString(), Required = fieldRequired, Extra = extra });
            });

            //indicate if it is exported(cancel - 0) or uploaded(accept - 1)
            ReportInfo reportInfo = new ReportInfo
            {
                PrincipalID = Principal.PrincipalID,
                DelegateID = DelegateID,
                ExportType = BaseUrl == "" ? ReportExportType.Export : ReportExportType.Upload,
                UseDateTime = UseDateTime,
                DateFormat = Delegate != null ? Delegate.DateFormat : Principal.DateFormat,
                NumberOfNewLines = NumberOfNewLines,
                Columns = keyValues,
                Rows = items.Count,
                Cols = columns.Count + cellAdd
            };

            if (infoSheet != null)
            {
                // The first 10 by 10 cells get wrapping, width 15 and height 12.75, so the JSON
                // cells do not stretch the sheet.
                IRange infoRange = infoSheet.Range[1, 1, 10, 10];
                WrapText(infoRange);

                infoRange.ColumnWidth = 15;
                infoRange.RowHeight = 12.75;

                String json = JSONHelper.ToJSONReadOnly(reportInfo);
                IRange cell = infoSheet.Range[1, 1];
                cell.Text = json;
                if (showViewID)
                {
                    IRange idCell = infoSheet.Range[1, 2];
                    idCell.Text = Convert.ToString(id);
                }
                IRange additionalInfoCell = infoSheet.Range[2, 2];
                additionalInfoCell.Text = additionalInfo;

                // Lookup and multiline custom fields get their own blocks. LOOKUPFormatter's
                // dropdown reads Field<ID> from here.
                List<ColumnItem> fieldItems = columns.FindAll(i => (i.FieldID > 0 && (i.DataType == (int)FieldDataTypeEnum.Lookup || i.DataType == (int)FieldDataTypeEnum.MultilineText)));

                int line = 1;
                int column = 3;

                //add templates
                AddTemplates(workbook, infoSheet, ref line, ref column);
                //add priority
                AddPriority(workbook, infoSheet, ref line, ref column);
                //add status
                AddStatus(workbook, infoSheet, ref line, ref column);
                //add folders
                AddFolders(workbook, infoSheet, ref line, ref column);

                foreach (var fi in fieldItems)
                {
                    // Fields missing from FieldsDic get no block and take no columns.
                    if (TemplatesFields.FieldsDic.ContainsKey(fi.FieldID))
                    {
                        var field = TemplatesFields.FieldsDic[fi.FieldID];

                        var parentLookupDic = new Dictionary<long, string>();

                        if (field.ParentID > 0)
                        {
                            var parentField = TemplatesFields.FieldsDic[field.ParentID];
                            parentField.LookupValues.ForEach(i => parentLookupDic[i.ID] = i.Value);
                        }

                        line = 1;
                        // Row 1 holds the field ID, row 2 its lookup values as JSON, and rows 3
                        // onward value and ID pairs.
                        infoSheet.Range[line, column].Text = field.FieldID.ToString();

                        List<SelraNia.Common.Entities.LookupWithParentID> datas = field.LookupValues.ConvertAll(i => new SelraNia.Common.Entities.LookupWithParentID(i.ID, i.Value, i.ParentID));
                        writeJsonToColumn(infoSheet, ++line, column, JSONHelper.ToJSONReadOnly(datas));
                        // Field<ID>JSON points at the JSON cell so the upload can read it by name.
                        AddNameRange(workbook, $@"Field{field.FieldID}JSON", infoSheet.Range[line, column]);

                        int parentStart = 0;
                        int parentEnd = 0;
                        long parentID = 0;
                        ++line;
                        //we have to iterate on all insted of filter because we have to keep the parent connection
                        field.LookupValues.ForEach(l =>
                        {
                            infoSheet.Range[line, column].Text = l.Value;
                            infoSheet.Range[line, column + 1].Value = l.ID.ToString();
                            if (l.ParentID > parentID)
                            {
                                parentEnd = line - 1;
                                // Closes the previous parent's block before the new one starts.
                                // Parent 0 is never named.
                                AddNameRangeConnectedLookups(workbook, infoSheet, parentID, parentStart, parentEnd, column);
                                parentID = l.ParentID;
                                parentStart = line;
                            }
                            ++line;
                        });
                        parentEnd = line - 1;
                        // Closes the last parent's block, which the loop cannot close itself.
                        AddNameRangeConnectedLookups(workbook, infoSheet, parentID, parentStart, parentEnd, column);

                        // At least row 3, so a field with no values still gets a one-cell range
                        // instead of an inverted one. Three values end at row 5.
                        int max = line > 3 ? line - 1 : 3;
                        // Field<ID> is the value column used as the dropdown list, and
                        // Field<ID>Table is the value and ID pair used by VLOOKUP in dependent
                        // lookups.
                        AddNameRange(workbook, $@"Field{field.FieldID}", infoSheet.Range[3, column, max, column]);
                        AddNameRange(workbook, $@"Field{field.FieldID}Table", infoSheet.Range[3, column, max, column + 1]);
                        column++;
                        column++;
                    }

                }
            }

        }

        /// <summary>
        /// Writes the template list block: "Templates" in row 1, JSON in row 2, value and ID pairs
        /// from row 3. It names FieldTemplatesJSON, FieldTemplates and FieldTemplatesTable, and
        /// moves column two places right.
        /// </summary>
        private void AddTemplates(IWorkbook workbook, IWorksheet infoSheet, ref int line, ref int column)
        {

            line = 1;
            var datas = GetTemplatesList();
            string title = "Templates";

            infoSheet.Range[line, column].Text = title;

            line = line + 1;
            writeJsonToColumn(infoSheet, line, column, JSONHelper.ToJSONReadOnly(datas));
            AddNameRange(workbook, "Field" + title + "JSON", infoSheet.Range[line, column]);

            line = line + 1;

            foreach (var item in datas)
            {
                infoSheet.Range[line, column].Text = item.Value;
                infoSheet.Range[line, column + 1].Value = item.ID.ToString();
                line = line + 1;
            }
            // The list ends at the last written row, which is line minus one after the loop.
            AddNameRange(workbook, "Field" + title, infoSheet.Range[3, column, line - 1, column]);
            AddNameRange(workbook, "Field" + title + "Table", infoSheet.Range[3, column, line - 1, column + 1]);
            column++;
            column++;
        }

        /// <summary>
        /// Same block layout for priorities. The FieldPriority range it names is the dropdown
        /// source in PriorityFormatter.
        /// </summary>
        private void AddPriority(IWorkbook workbook, IWorksheet infoSheet, ref int line, ref int column)
        {

            line = 1;
            var datas = GetPriorityList();
            string title = "Priority";

            infoSheet.Range[line, column].Text = title;

            line = line + 1;
            writeJsonToColumn(infoSheet, line, column, JSONHelper.ToJSONReadOnly(datas));
            AddNameRange(workbook, "Field" + title + "JSON", infoSheet.Range[line, column]);
            line = line + 1;

            foreach (var item in datas)
            {
                infoSheet.Range[line, column].Text = item.Value;
                infoSheet.Range[line, column + 1].Value = item.ID.ToString();
                line = line + 1;
            }
            AddNameRange(workbook, "Field" + title, infoSheet.Range[3, column, line - 1, column]);
            AddNameRange(workbook, "Field" + title + "Table", infoSheet.Range[3, column, line - 1, column + 1]);
            column++;
            column++;
        }

        /// <summary>
        /// Same block layout for statuses. FieldStatus is the dropdown source in StatusFormatter
        /// for editable tasks.
        /// </summary>
        private void AddStatus(IWorkbook workbook, IWorksheet infoSheet, ref int line, ref int column)
        {

            line = 1;
            var datas = GetStatusList();
            string title = "Status";

            infoSheet.Range[line, column].Text = title;

            line = line + 1;
            writeJsonToColumn(infoSheet, line, column, JSONHelper.ToJSONReadOnly(datas));
            AddNameRange(workbook, "Field" + title + "JSON", infoSheet.Range[line, column]);
            line = line + 1;

            foreach (var item in datas)
            {
                infoSheet.Range[line, column].Text = item.Value;
                infoSheet.Range[line, column + 1].Value = item.ID.ToString();
                line = line + 1;
            }
            AddNameRange(workbook, "Field" + title, infoSheet.Range[3, column, line - 1, column]);
            AddNameRange(workbook, "Field" + title + "Table", infoSheet.Range[3, column, line - 1, column + 1]);
            column++;
            column++;
        }

        /// <summary>
        /// Same block layout for folders. FieldFolders is the dropdown source in FolderFormatter.
        /// </summary>
        private void AddFolders(IWorkbook workbook, IWorksheet infoSheet, ref int line, ref int column)
        {

            line = 1;
            var datas = GetFoldersList();
            string title = "Folders";

            infoSheet.Range[line, column].Text = title;

            line = line + 1;
            writeJsonToColumn(infoSheet, line, column, JSONHelper.ToJSONReadOnly(datas));
            AddNameRange(workbook, "Field" + title + "JSON", infoSheet.Range[line, column]);
            line = line + 1;

            foreach (var item in datas)
            {
                infoSheet.Range[line, column].Text = item.Value;
                infoSheet.Range[line, column + 1].Value = item.ID.ToString();
                line = line + 1;
            }
            //reutrb one more line because if zero lines - it will take the whole column
            line = line == 3 ? line + 1 : line;
            AddNameRange(workbook, "Field" + title, infoSheet.Range[3, column, line - 1, column]);
            AddNameRange(workbook, "Field" + title + "Table", infoSheet.Range[3, column, line - 1, column + 1]);
            column++;
            column++;
        }

        /// <summary>
        /// Long JSON is cut at MAX_CHAR_LENGTH characters before it is written to the cell.
        /// </summary>
        private void writeJsonToColumn(IWorksheet infoSheet, int line, int column, string json)
        {
            if (json.Length > MAX_CHAR_LENGTH)
            {
                json = json.Substring(0, MAX_CHAR_LENGTH);
            }
            infoSheet.Range[line, column].Text = json;
        }

        private void RemoveAllNameRanges(IWorkbook workbook)
        {
            // Names are removed from the last index down so that each RemoveAt does not shift the
            // names still to be removed.
            for (int i = workbook.Names.Count-1; i >= 0; i--)
                workbook.Names.RemoveAt(i);
        }
        /// <summary>
        /// Reuses a name if it exists and only moves it to the new range. That keeps names from a
        /// reopened file, and per-row names, pointing at the current cells.
        /// </summary>
        private void AddNameRange(IWorkbook workbook, string name, IRange range)
        {
            IName infoSheetName = null;
            if(workbook.Names.Contains(name))
            {
                infoSheetName = workbook.Names[name];
            }
            if (infoSheetName == null)
            {
                infoSheetName = workbook.Names.Add(name);
            }
            infoSheetName.RefersToRange = range;
        }

        private void AddNameRangeConnectedLookups(IWorkbook workbook, IWorksheet infoSheet, long parentID, int parentStart, int parentEnd, int column)
        {
            // Parent 0 means values with no parent, so no Look range is created for it.
            if (parentID > 0)
            {
                string name = $"Look{parentID}";
                IRange range = infoSheet.Range[parentStart, column, parentEnd, column];
                AddNameRange(workbook, name, range);
            }
        }
        #endregion

        #region cells handlers

        /// <summary>
        /// Shows the cell with the require background
        /// </summary>
        /// <param name="cell"></param>
        private void ShowForEdit(IRange cell, bool isForEdit = true)
        {
            // Editable cells get the configured fill and everything else turns white. Both are set
            // explicitly so a reopened file's old fill is replaced.
            cell.CellStyle.Color = isForEdit ? ColorTranslator.FromHtml(BackGroundColor) : Color.White;
        }

        /// <summary>
        /// Writes a date value and number format. A null or MinValue date leaves the value alone
        /// but still sets the format. The date-and-time format is used only when useDateTime is on
        /// and isDateOnly is off.
        /// </summary>
        private void SetCellValueAsDate(IRange cell, DateTime? dateTime, bool useDateTime,bool isDateOnly = false)
        {
            //make sure it will not be DateTime.min and not null too
            DateTime date = DateTime.MinValue;
            if (dateTime.HasValue)
            {
                date = dateTime.Value;
            }
            if (date != DateTime.MinValue)
            {
                cell.DateTime = date;
            }
            if (useDateTime && !isDateOnly)
            {
                cell.CellStyle.NumberFormat = dateTimeFormat;
            }
            else
            {
                cell.CellStyle.NumberFormat = dateFormat;
            }
        }

        /// <summary>
        /// Init the formaters by kind of fields and give each field an delegate for it build
        /// </summary>
        private void InitFormatters()
        {
            // Each table is built only while null, so calling this again keeps the existing
            // delegates.
            if (FormatDic == null)
            {
                FormatDic = new Dictionary<string, GetFormat>
                {
                    {"ID", IDFormatter},
                    {"CreatedByDelegate", CreatedByDelegateFormatter},
                    {"From", FromFormatter},
                    {"TO", TOFormatter},
                    {"CC", CCFormatter},
                    {"Priority", PriorityFormatter},
                    {"ItemStatus", ItemStatusFormatter},
                    {"Status", StatusFormatter},
                    {"UserStatus", UsersStatusFormatter},
                    {"DocType", DocTypeFormatter},
                    {"Subject", SubjectFormatter},
                    {"Description", DescriptionFormatter},
                    {"AttachCount", AttachCountFormatter},
                    {"TemplateName", TemplateNameFormatter},
                    {"Folder", FolderFormatter},
                    {"FolderName", FolderFormatter},
                    {"CreatedOn", CreatedOnFormatter},
                    {"StartDate", StartDateFormatter},
                    {"MeetingDate", MeetingDateFormatter},
                    {"DueDate", DueDateFormatter},
                    {"EndDate", EndDateFormatter},
                    {"OriginalDueDate", OriginalDueDateFormatter},
                    {"ModifiedOn", ModifiedOnFormatter},
                    {"StatusDate", StatusDateFormatter},
                    {"PublishedDate", PublishedDateFormatter},
                    {"CompletionDate", CompletionDateFormatter},
                    {"ScheduledTo", ScheduledToFormatter},
                    {"ParentItems", AppearsInFormatter},
                    {"AppearsIn", AppearsInFormatter},
                    {"SubItems", SubItemsFormatter},
                    {"Activities", ActivitiesFormatter},
                    {"UserActivities", UserActivitiesFormatter},
                    {"Comments", UserActivitiesFormatter},
                    {"Comment", CommentFormatter},
                    {"UpdateStatus", UpdateStatusFormatter},
                    {"PerformingDelegate", PerformingDelegateFormatter},
                    {"ActualWorkDuration", ActualWorkDurationFormatter},
                    {"UserActualWorkDuration", UserActualWorkDurationFormatter},
                    {"LateTime", LateTimeFormatter},
                };
            }

            if (CustomFormatDic == null)
            {
                CustomFormatDic = new Dictionary<FieldDataTypeEnum, GetFormat>
                {
                    {FieldDataTypeEnum.Bool, BoolFormatter},
                    {FieldDataTypeEnum.DateTime, DATEFormatter},
                    {FieldDataTypeEnum.Number, FLOATFormatter},
                    {FieldDataTypeEnum.Text, TEXTFormatter},
                    {FieldDataTypeEnum.Lookup, LOOKUPFormatter},
                    {FieldDataTypeEnum.MultilineText, TEXTFormatter},
                    {FieldDataTypeEnum.UserLookup, TEXTFormatter}
                };
            }

            if (ParentFormatDic == null)
            {
                ParentFormatDic = new Dictionary<string, GetFormat>
                {
                    {"BOOL", ParentBoolFormatter},
                    {"DATE", ParentDateFormatter},
                    {"FLOAT", ParentFloatFormatter},
                    {"DocID", ParentDocIDFormatter},
                    {"Priority", ParentPriorityFormatter},
                    {"ItemStatus", ParentStatusFormatter},
                    {"Status", ParentStatusFormatter},
                    {"DocType", ParentDocTypeFormatter},
                    {"TemplateName", ParentTemplateNameFormatter},
                    {"CreatedOn", ParentSystemDateFormatter},
                    {"StartDate", ParentSystemDateFormatter},
                    {"MeetingDate", ParentSystemDateFormatter},
                    {"DueDate", ParentSystemDateFormatter},
                    {"OriginalDueDate", ParentSystemDateFormatter},
                    {"ModifiedOn", ParentSystemDateFormatter},
                    {"StatusDate", ParentSystemDateFormatter},
                    {"PublishedDate", ParentSystemDateFormatter},
                    {"CompletionDate", ParentSystemDateFormatter},
                    {"ScheduledTo", ParentSystemDateFormatter},
                    {"AppearsIn", ParentAppearsInFormatter},
                    {"Activities", ParentActivitiesFormatter},
                    {"Comments", ParentCommentsFormatter},
                    {"Description", ParentDescriptionFormatter},
                    {"PerformingDelegate", ParentPerformingDelegateFormatter},
                    {"ActualWorkDuration", ParentActualWorkDurationFormatter},
                    {"UserActualWorkDuration", ParentUserActualWorkDurationFormatter}
                };
            }
        }

        //excel is having problem with too many hyperlinks - it will never open
        #region formatters
        /// <summary>
        /// Bring ID field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void IDFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // Writes the item ID as a link to the item once the sheet has fewer than
            // MAX_HYPERLINKS_LENGTH links in total. After that limit every later ID is plain text.
            string id = item.DocID.ToString();
            if (sheet.HyperLinks.Count < MAX_HYPERLINKS_LENGTH)
            {
                IHyperLink hyperLink = null;
                // A reopened cell's existing link is reused instead of adding a second one.
                if (cell.Hyperlinks.Count > 0)
                {
                    hyperLink = cell.Hyperlinks[0];
                }
                else
                {
                    hyperLink = sheet.HyperLinks.Add(cell);
                }
                hyperLink.Type = ExcelHyperLinkType.Workbook;
                hyperLink.Address = cell.AddressGlobal;

                // Without a BaseUrl the client URL is used, otherwise the dashboard URL. Both take
                // the DocID and DelegateID.
                var linkAddress = String.IsNullOrWhiteSpace(BaseUrl)
                    ? GetClientURL(item.DocID.ToString(), DelegateID.ToString(), true)
                    : GetDashboardURL(item.DocID.ToString(), DelegateID.ToString());

                // The address is cleared before the type switches to Url, then set to the item
                // URL. The earlier Workbook address is only temporary.
                hyperLink.Address = "";
                hyperLink.Type = ExcelHyperLinkType.Url;
                hyperLink.Address = linkAddress;

                hyperLink.TextToDisplay = id;
                cell.VerticalAlignment = ExcelVAlign.VAlignTop;
            }
            else
            {
                cell.Text = id;
            }
        }


        /// <summary>
        /// Bring CreatedByDelegate field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void CreatedByDelegateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // A missing creator leaves the cell empty.
            string name = item.CreatedByDelegate?.Name ?? "";
            cell.Text = FixUsersNames(name);
        }

        /// <summary>
        /// Bring From field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void FromFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string name = item.From != null ? item.From.Name : "";
            cell.Text = FixUsersNames(name);
        }

        /// <summary>
        /// Bring TO field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void TOFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // Recipients are joined as "A, B" and shown editable. Per the comment, no link or
            // validation is added.
            string name = string.Join(", ", item.TO.Select(x => x.Name)) ?? "";
            cell.Text = FixUsersNames(name);//can't have hyperlink and validation

            ShowForEdit(cell);
        }

        /// <summary>
        /// Bring CC field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void CCFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string name = string.Join(", ", item.CC.Select(x => x.Name)) ?? "";
            cell.Text = FixUsersNames(name);//can't have hyperlink and validation
            ShowForEdit(cell);
        }

        /// <summary>
        /// Bring Priority field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void PriorityFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // The numeric priority becomes an enum name, which is then translated through the
            // resource table for the current UI culture.
            string name = ((PriorityEnum) item.Priority).ToString();
            string translatedName = Shared.Resources.Enums.PriorityEnum.ResourceManager.GetString(name);
            cell.Text = translatedName;

            ShowForEdit(cell);

            // The dropdown points at FieldPriority on the Info sheet, so it is added only when the
            // Info sheet exists.
            if (IsLicenseExcel)
            {
                string rangeName = "FieldPriority";
                IDataValidation DataValidationsStatus = cell.DataValidation;
                DataValidationsStatus.ListOfValues = new string[] { "" };
                DataValidationsStatus.IsPromptBoxVisible = true;
                DataValidationsStatus.ShowPromptBox = true;
                DataValidationsStatus.FirstFormula = "=" + rangeName;
            }
        }

        /// <summary>
        /// Bring UsersStatus field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void UsersStatusFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {

            string usersString = "";
            string delimiter = "";
            // Each user becomes "Name:\r\nStatus", and users are separated by a blank line. No
            // users gives an empty cell.
            if (item.UsersStatus != null && item.UsersStatus.Count > 0)
            {
                foreach (UserStatus user in item.UsersStatus)
                {
                    string name = ((StatusEnum) user.Status).ToString();
                    string translatedName = Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(name);

                    usersString = usersString + delimiter + user.Name + ":\r\n" + translatedName;
                    delimiter = "\r\n\r\n";
                }
            }

            cell.Text = usersString;
        }

        /// <summary>
        /// Bring DocType field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void DocTypeFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // DocType 1 shows Task and any other value shows Meeting.
            string doctype = item.DocType == 1 ? Common.Resources.Strings.Task : Common.Resources.Strings.Meeting;

            cell.Text = doctype;

        }

        /// <summary>
        /// Bring ItemStatus field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>

        private void ItemStatusFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string itemStatus = ((StatusEnum) item.ItemStatus).ToString();
            string translatedStatus = Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(itemStatus);
            cell.Text = translatedStatus;
            // The item's own status is shown read-only.
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring Status field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void StatusFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {

            string status = ((StatusEnum) item.Status).ToString();
            string translatedStatus = Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(status);
            cell.Text = translatedStatus;

            // Only tasks whose status is not 22 can change status in the sheet. Everything else
            // gets any-value validation and a white fill.
            if (item.DocType == (int)DocTypeEnum.Task && item.Status != 22)
            {

                ShowForEdit(cell, true);
                if (IsLicenseExcel)
                {
                    string rangeName = "FieldStatus";
                    IDataValidation DataValidationsStatus = cell.DataValidation;
                    DataValidationsStatus.ListOfValues = new string[] { "" };
                    DataValidationsStatus.IsPromptBoxVisible = true;
                    DataValidationsStatus.ShowPromptBox = true;
                    DataValidationsStatus.FirstFormula = "=" + rangeName;
                }

            }
            else
            {
                cell.DataValidation.AllowType = ExcelDataType.Any;
                ShowForEdit(cell, false);
            }
        }

        /// <summary>
        /// Bring Subject field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void SubjectFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string subject = item.Subject;
            cell.Text = subject ?? "";
            ShowForEdit(cell);
            // A default-width (15) subject column is widened to 75, and a width set from field
            // properties is kept.
            if (cell.ColumnWidth == 15)
            {
                cell.ColumnWidth = 75;
            }
        }

        /// <summary>
        /// Bring Description field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void DescriptionFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // HTML is converted first, then the text is cut to MAX_CHAR_LENGTH, then FixRtlText is
            // applied with the Description label.
            string description = FixHtml(item.Description) ?? "";
            if (cell.ColumnWidth == 15)
            {
                cell.ColumnWidth = 75;
            }

            if (description != null && description.Length > MAX_CHAR_LENGTH)
            {
                description = description.Substring(0, MAX_CHAR_LENGTH);
            }

            description = FixRtlText(description, Common.Resources.Strings.Description);
            cell.Text = description;
        }

        /// <summary>
        /// Bring AttachCount field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void AttachCountFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // A null attachment list shows "0".
            var value = item.Attachments != null ? item.Attachments.Count.ToString() : "0";
            cell.Text = value;
        }

        /// <summary>
        /// Bring TemplateName field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void TemplateNameFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // Items without a template show Meeting for DocType 2 and Task otherwise.
            string templateName = item.Template.ID > 0
                ? item.Template.Name
                : (item.DocType == 2 ? Common.Resources.Strings.Meeting : Common.Resources.Strings.Task);
            // Double quotes become ” in the shown template name.
            string template = templateName.Replace("\"","”") ?? "";
            cell.Text = template;
            // Only new rows (DocID < 1) get the template dropdown, so existing items keep their
            // template in the sheet.
            if (item.DocID < 1 && IsLicenseExcel)
            {
                string rangeName = "FieldTemplates";
                IDataValidation DataValidationsTemplates = cell.DataValidation;
                DataValidationsTemplates.ListOfValues = new string[] { "" };
                DataValidationsTemplates.IsPromptBoxVisible = true;
                DataValidationsTemplates.ShowPromptBox = true;
                DataValidationsTemplates.FirstFormula = "=" + rangeName;
            }
        }

        /// <summary>
        /// Bring Folder field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void FolderFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // The folder list is loaded on first use, then shared by every later row through
            // foldersDic.
            if (foldersList == null)
            {
                GetFolders();
            }
            String folderName = "";
            // A folder ID missing from foldersDic leaves the name empty.
            if (foldersDic.ContainsKey(item.Folder.ID))
            {
                folderName = foldersDic[item.Folder.ID].Name;
            }

            cell.Text = folderName;

            if (IsLicenseExcel)
            {
                string rangeName = "FieldFolders";
                IDataValidation DataValidationsFolders = cell.DataValidation;
                DataValidationsFolders.ListOfValues = new string[] { "" };
                DataValidationsFolders.IsPromptBoxVisible = true;
                DataValidationsFolders.ShowPromptBox = true;
                DataValidationsFolders.FirstFormula = "=" + rangeName;
            }
        }

        /// <summary>
        /// Bring CreatedOn field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void CreatedOnFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // Whether time is shown depends on the item's template, so rows of different templates
            // can use different formats.
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);

            SetCellValueAsDate(cell, item.CreatedOn, useDateTime);
        }

        /// <summary>
        /// Bring StartDate field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void StartDateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // Start dates are editable.
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);
            SetCellValueAsDate(cell, item.StartDate, useDateTime);
            ShowForEdit(cell);
        }

        /// <summary>
        /// Bring DueDate field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void DueDateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);
            if (item.DueDate.HasValue)
            {
                // Open items with a due date before today get red text. The date stays editable.
                if (item.DueDate.Value.CompareTo(System.DateTime.Today) < 0 && item.IsOpen())
                {
                    cell.CellStyle.Font.Color = ExcelKnownColors.Red;
                }
            }
            SetCellValueAsDate(cell, item.DueDate, useDateTime);
            ShowForEdit(cell);
        }

        /// <summary>
        /// Bring EndDate field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void EndDateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);

            SetCellValueAsDate(cell, item.EndDate, useDateTime);
            ShowForEdit(cell);
        }

        /// <summary>
        /// //Bring MeetingDate field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void MeetingDateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // Meeting dates show the item's StartDate and are not marked editable.
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);
            SetCellValueAsDate(cell, item.StartDate, useDateTime);
        }

        /// <summary>
        /// Bring OriginalDueDate field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void OriginalDueDateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // OriginalDueDate is shown with the same red past-date styling as DueDate and is not
            // marked editable.
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);
            if (item.DueDate.HasValue)
            {
                if (item.OriginalDueDate.Value.CompareTo(System.DateTime.Today) < 0 && item.IsOpen())
                {
                    cell.CellStyle.Font.Color = ExcelKnownColors.Red;
                }
            }
            SetCellValueAsDate(cell, item.OriginalDueDate, useDateTime);
        }

        /// <summary>
        /// Bring ModifiedOn field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ModifiedOnFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);

            SetCellValueAsDate(cell, item.ModifiedOn, useDateTime);
        }

        /// <summary>
        /// Bring StatusDate field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void StatusDateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);

            SetCellValueAsDate(cell, item.StatusDate, useDateTime);
        }

        /// <summary>
        /// Bring PublishedDate field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void PublishedDateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);

            SetCellValueAsDate(cell, item.PublishedDate, useDateTime);
        }

        /// <summary>
        /// Bring CompletionDate field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void CompletionDateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);
            // Only completed items show a completion date, taken from ModifiedOn. Other items
            // leave the cell empty.
            if (item.ModifiedOn.HasValue && item.Status == (int) StatusEnum.Completed)
            {
                SetCellValueAsDate(cell, item.ModifiedOn, useDateTime);
            }
        }

        /// <summary>
        /// Bring ScheduledTo field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ScheduledToFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);

            SetCellValueAsDate(cell, item.ScheduledTo, useDateTime);
        }

        /// <summary>
        /// Bring SubItems field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void SubItemsFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {

            string subItemInfo = String.Empty;
            // The SubItems property holds "||"-separated entries, so "a||b||c" shows 3. Without it
            // the SubItems list count is used, else 0.
            string subItems = item.GetProperty(ItemPropertiesEnum.SubItems, "");
            if (!string.IsNullOrWhiteSpace(subItems))
            {
                subItemInfo = subItems.Split(new string[] { "||" }, StringSplitOptions.None).Length.ToString();
            }
            else if (item.SubItems != null && item.SubItems.Count > 0)
            {
                subItemInfo = item.SubItems.Count.ToString();
            }
            else
            {
                subItemInfo = "0";
            }

            cell.Text = subItemInfo;
        }

        /// <summary>
        /// Bring AppearsIn field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void AppearsInFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {


            // The value holds "DocID=Subject" pairs separated by '|'. Only the first pair with
            // exactly one '=' is shown, because each branch breaks out of the loop.
            // "12=Plan|15=Budget" shows "Plan" and links to item 12.
            string appearsIn = item.AppearsIn;
            if (!string.IsNullOrWhiteSpace(appearsIn))
            {
                string[] pieces = appearsIn.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                appearsIn = "";

                string delimiter = "";
                foreach (var p in pieces)
                {
                    var po = p.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (po.Length == 2)
                    {
                        appearsIn = appearsIn + delimiter + po[1];//Subject
                        delimiter = ", ";

                        // Under the sheet-wide link limit, the subject becomes a link. Otherwise
                        // it is plain text.
                        if (sheet.HyperLinks.Count < MAX_HYPERLINKS_LENGTH)
                        {
                            var hyperLink = sheet.HyperLinks.Add(cell);
                            hyperLink.Type = ExcelHyperLinkType.Url;
                            var linkAddress = String.IsNullOrWhiteSpace(BaseUrl)
                                ? GetClientURL(po[0], DelegateID.ToString(), false)//po[0]-DocID
                                : GetDashboardURL(po[0], DelegateID.ToString());
                            hyperLink.Address = linkAddress;

                            hyperLink.TextToDisplay = appearsIn;
                            break;
                        }
                        else
                        {
                            cell.Text = appearsIn;
                            break;
                        }
                    }
                }
                WrapText(cell);
            }
        }

        /// <summary>
        /// Bring Activities field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ActivitiesFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string comments = "";
            try
            {
                // A default-width (15) activities column widens to 75 to fit long history text.
                if (cell.ColumnWidth == 15)
                {
                    cell.ColumnWidth = 75;
                }

                string userStatus = "";
                if (item.Activities != null && item.Activities.Count > 0)
                {
                    // Every activity except comments is listed, up to Design.LimitUpdates entries
                    // as handled by GetActivitiesText.
                    List<Activity> activities = item.Activities.FindAll(i => i.ActivityType != ActivityTypeEnum.Comment);
                    comments = GetActivitiesText(activities, Design.LimitUpdates, column);
                }

                // The text is cut to MAX_CHAR_LENGTH before it is written.
                if (comments != null && comments.Length > MAX_CHAR_LENGTH)
                {
                    comments = comments.Substring(0, MAX_CHAR_LENGTH);
                }

                cell.Text = comments;
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text:{comments}", ex);
            }
        }

        /// <summary>
        /// Bring UserActivities field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void UserActivitiesFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string comments = "";
            try
            {
                if (cell.ColumnWidth == 15)
                {
                    cell.ColumnWidth = 75;
                }

                string userStatus = "";
                if (item.Activities != null && item.Activities.Count > 0)
                {
                    // Comments and SetComment entries are listed, up to Design.LimitComments.
                    List<Activity> activities = item.Activities.FindAll(i => i.ActivityType == ActivityTypeEnum.Comment || i.ActivityType == ActivityTypeEnum.SetComment);
                    comments = GetActivitiesText(activities, Design.LimitComments, column);
                }

                if (comments != null && comments.Length > MAX_CHAR_LENGTH)
                {
                    comments = comments.Substring(0, MAX_CHAR_LENGTH);
                }

                cell.Text = comments;
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text:{comments}", ex);
            }
        }

        /// <summary>
        /// Bring ActualWorkDuration field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ActualWorkDurationFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string actualDuration = "";
            // double.MinValue means no value, and the cell stays empty.
            double hrsValue = double.MinValue;
            if (item.ActualWorkDuration.HasValue)
            {
                hrsValue = item.ActualWorkDuration.Value;
                // When time is not in use the stored value is divided by 24 and rounded to 2
                // decimals, so 36 becomes 1.5.
                if (!UseDateTime)
                {
                    hrsValue = Math.Round(item.ActualWorkDuration.Value / 24, 2);
                }
            }
            if (hrsValue != double.MinValue)
            {
                actualDuration = hrsValue.ToString();
                cell.Number = hrsValue;
            }
            cell.Text = actualDuration;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring UserActualWorkDuration field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void UserActualWorkDurationFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string actualDuration = "";
            if (item.UserActualWorkDuration != null)
            {
                // "A: 5, B: 3" becomes "A:\n5\n\nB:\n3", one user per block.
                actualDuration = item.UserActualWorkDuration.Replace(": ", ":\n").Replace(", ", "\n\n");
            }

            cell.Text = actualDuration;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring PerformingDelegate field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void PerformingDelegateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string performingDelegate = "";
            string delimiter = "";

            // With exactly one recipient only the performer's inner name is kept, and each pass
            // overwrites it. With more recipients each entry is "Name: InnerName", or just the
            // name when both IDs match, joined with ", ".
            if (item.PerformingDelegate != null && item.PerformingDelegate.Count > 0)
                foreach (IDNameItemNested usr in item.PerformingDelegate)
                {
                    if (usr.Inner != null && item.TO != null)
                    {
                        performingDelegate = item.TO.Count == 1 ? usr.Inner.Name : performingDelegate + delimiter + (usr.Name + (usr.ID != usr.Inner.ID ? ": " + usr.Inner.Name : ""));
                        delimiter = ", ";
                    }
                }

            cell.Text = performingDelegate;
            WrapText(cell);
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring LateTime field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void LateTimeFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string days = "";

            // Only open items with a due date count late days.
            if (item.DueDate.HasValue && item.Status != (int)StatusEnum.Completed && item.Status != (int)StatusEnum.Canceled)
            {
                DateTime dueDateTime = item.DueDate.Value;
                // Days from the due date to today's UTC date. A due date 3 whole days back shows
                // "3". A future or same-day due date shows nothing.
                int daysInProcess = Convert.ToInt32((DateTime.UtcNow.Date - dueDateTime).TotalDays);

                days = daysInProcess > 0 ? (daysInProcess).ToString() : "";

            }

            cell.Text = days;

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring Comment field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>

        private void CommentFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // The Comment column is at least 30 wide and starts empty and editable for the user's
            // note.
            if (cell.ColumnWidth < 30)
            {
                cell.ColumnWidth = 30;
            }
            ShowForEdit(cell);
        }

        /// <summary>
        /// Bring UpdateStatus field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void UpdateStatusFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // The UpdateStatus column is at least 42 wide. The cell is left empty.
            if (cell.ColumnWidth < 42)
            {
                cell.ColumnWidth = 42;
            }
        }

        /// <summary>
        /// Bring Bool field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void BoolFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string value = "";

            try
            {
                var fieldID = column.FieldID;
                // A stored "1" shows Yes and any other non-empty value shows No.
                value = item.GetCustomFieldValue(fieldID, DelegateID, false, null, "he-IL");

                if (!String.IsNullOrEmpty(value))
                {
                    value = value == "1" ? Captions.Yes : Captions.No;
                }
                else
                {
                    // An empty value falls back to the template's default for this custom field,
                    // the entry with FieldID -1 and the matching CustomFieldID.
                    FieldDefaults defaultValue = TemplatesFields.FieldDefaults.Find(i => i.TemplateID == item.Template.ID && i.FieldID == -1 && i.CustomFieldID == column.FieldID);
                    if (defaultValue != null)
                    {
                        value = defaultValue.Value == "1" ? Captions.Yes : Captions.No;
                    }
                }
                cell.Text = value;

                // A fixed Yes/No list makes the cell a dropdown without any Info-sheet range, so
                // it also works without the license.
                IDataValidation DataValidationsFolders = cell.DataValidation;
                DataValidationsFolders.ListOfValues = new string[] { Captions.Yes, Captions.No };
                DataValidationsFolders.IsPromptBoxVisible = true;
                DataValidationsFolders.ShowPromptBox = true;
                ShowForEdit(cell);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text:{value}", ex);
            }
            string responseValue = "";
            try
            {
                // For response fields each responder becomes "Name:\r\nYes" or "Name:\r\nNo",
                // separated by blank lines, in the next column of the same row. WriteLine skips
                // that column.
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {
                    //write response fields to cells
                    string delimiter = "";

                    List<FieldValue> values = GetValuesByFieldID(item, column.FieldID);
                    foreach (FieldValue fieldItem in values)
                    {

                        responseValue = responseValue + delimiter + fieldItem.PrincipalName + ":\r\n" + (fieldItem.Value == "1" ? Captions.Yes : Captions.No);
                        delimiter = "\r\n\r\n";
                    }

                    IRange responseCell = sheet.Range[line, cell.Column + 1];
                    responseCell.Text = responseValue;
                    SetCellStyle(responseCell);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text2:{responseValue}", ex);
            }
        }

        /// <summary>
        /// Bring Date field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void DATEFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            bool useDateTime = (DashboardModal.Modal).UseDateTime(item.Template.ID, TemplatesFields);
            try
            {
                var fieldID = column.FieldID;
                DateTime date = DateTime.MinValue;
                // The stored text is parsed with Config.JSONDate. If parsing fails, date stays
                // MinValue and the cell gets a format but no value.
                value = item.GetCustomFieldValue(fieldID, DelegateID, false, null, "he-IL");
                DateTime.TryParseExact(value, Config.JSONDate, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);

                SetCellValueAsDate(cell, date, useDateTime, false);
                IDataValidation dataValidation = cell.DataValidation;
                // Date validation with an error box rejects non-date entries in the sheet.
                dataValidation.AllowType = ExcelDataType.Date;
                dataValidation.ShowErrorBox = true;
                dataValidation.ShowPromptBox = true;
                ShowForEdit(cell);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text:{value}", ex);
            }
            string responseValue = "";
            try
            {
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {
                    //write response fields to cells
                    string delimiter = "";

                    List<FieldValue> values = GetValuesByFieldID(item, column.FieldID);
                    foreach (FieldValue fieldItem in values)
                    {
                        // Each responder's answer is formatted as a date by GetDateFormat.
                        responseValue = responseValue + delimiter + fieldItem.PrincipalName + ":\r\n" + GetDateFormat(fieldItem.Value);
                        delimiter = "\r\n\r\n";
                    }

                    IRange responseCell = sheet.Range[line, cell.Column + 1];
                    responseCell.Text = responseValue;
                    SetCellStyle(responseCell);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text2:{responseValue}", ex);
            }
        }

        /// <summary>
        /// Bring Number field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void FLOATFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            try
            {
                var fieldID = column.FieldID;
                value = item.GetCustomFieldValue(fieldID, DelegateID, false, null, "he-IL");
                // The raw text is written first and replaced by a number only when it parses as a
                // float.
                cell.Text = value;
                float floatValue;
                if (float.TryParse(value, out floatValue))
                {
                    cell.Number = floatValue;
                }

                // Whole numbers use "0" and others "0.00". So 3 shows as 3, and 2.5 as 2.50. Text
                // that does not parse leaves floatValue at 0 and gets "0".
                cell.NumberFormat = floatValue % 1 == 0 ? "0" : "0.00";


                IDataValidation dataValidation = cell.DataValidation;
                dataValidation.AllowType = ExcelDataType.Decimal;
                dataValidation.ShowErrorBox = true;
                dataValidation.ShowPromptBox = true;
                ShowForEdit(cell);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text:{value}", ex);
            }
            string responseValue = "";
            try
            {
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {
                    //write response fields to cells
                    responseValue = GetTextByFieldID(item, column.FieldID);

                    IRange responseCell = sheet.Range[line, cell.Column + 1];
                    responseCell.Text = responseValue;
                    SetCellStyle(responseCell);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text2:{responseValue}", ex);
            }
        }

        /// <summary>
        /// Bring Lookup field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void LOOKUPFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            try
            {
                var fieldID = column.FieldID;
                value = item.GetCustomFieldValue(fieldID, DelegateID, false, null, "he-IL");

                if (string.IsNullOrEmpty(value))
                {
                    value = "";
                }

                cell.Text = value;
                // Field<ID> is the Info-sheet list for this lookup, written by WriteInfo, and is
                // the dropdown source when the license allows it.
                string rangeName = "Field" + column.FieldID.ToString();
                IDataValidation DataValidations = null;
                if (IsLicenseExcel)
                {
                    DataValidations = cell.DataValidation;
                    DataValidations.ListOfValues = new string[] { "" };
                    DataValidations.IsPromptBoxVisible = true;
                    DataValidations.ShowPromptBox = true;
                    DataValidations.FirstFormula = "=" + rangeName;
                }

                bool editable = true;
                if (TemplatesFields.FieldsDic.ContainsKey(column.FieldID))
                {
                    Field field = TemplatesFields.FieldsDic[column.FieldID];
                    // Dependent lookups get their list from the parent column in the same row,
                    // through that cell's per-row name.
                    if (field.ParentID > 0 && DataValidations!=null)
                    {
                        string panetColumnFieldID = field.ParentID.ToString();
                        string itemDocIDReplaced = item.DocID.ToString().Replace("-", "_");
                        if (ColumnsDic.ContainsKey(field.ParentID))
                        {
                            // VLOOKUP finds the parent's chosen value in Field<parent>Table and
                            // returns its ID. INDIRECT then turns "LOOK" plus that ID into the
                            // Look<ID> range of its children. With parent 12, row DocID 345 and
                            // chosen ID 7, the list becomes Look7.
                            DataValidations.FirstFormula = "=INDIRECT(\"LOOK\"&VLOOKUP(Field" + panetColumnFieldID + "_" + itemDocIDReplaced + ",Field" + panetColumnFieldID + "Table,2, FALSE))";
                        }
                        else
                        {
                            // Without the parent column the choices cannot follow it, so the list
                            // holds only the current value and the cell is shown read-only.
                            DataValidations.AllowType = ExcelDataType.Formula;
                            DataValidations.FirstFormula = "=\"" + value + "\"";
                            editable = false;
                        }
                    }
                }

                //add range for each item to each lookup table - it doesnt work with formula as value - we need to use values so range won't be editiable
                string itemDocID = item.DocID.ToString().Replace("-", "_");
                // Each row's cell gets a name such as Field57_345 or Field57__2, so child lookups
                // in the same row can reference it.
                string rangeNameWithDocID = rangeName + "_" + itemDocID;
                AddNameRange(sheet.Workbook, rangeNameWithDocID, cell);

                ShowForEdit(cell, editable);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text:{value}", ex);
            }

            string responseValue = "";
            try
            {
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {
                    //write response fields to cells
                    responseValue = GetTextByFieldID(item, column.FieldID);

                    IRange responseCell = sheet.Range[line, cell.Column + 1];
                    responseCell.Text = responseValue;
                    SetCellStyle(responseCell);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text2:{responseValue}", ex);
            }
        }

        /// <summary>
        /// Bring Text field
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void TEXTFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string value = "";
            try
            {
                long fieldID = column.FieldID;
                value = item.GetCustomFieldValue(fieldID, DelegateID, false, null, "he-IL");
                // A null value becomes an empty string, and the cleanup steps run only for
                // non-null values.
                if (value != null)
                {
                    bool isExtra = false;
                    if (TemplatesFields != null && TemplatesFields.FieldsDic != null && TemplatesFields.FieldsDic.ContainsKey(column.FieldID))
                    {
                        Field field = TemplatesFields.FieldsDic[column.FieldID];
                        if (field != null)
                        {
                            isExtra = !string.IsNullOrEmpty(field.Extra);
                        }

                    }

                    //can't write to excel formatted html - we need truncate - at 512^2 Exception from HRESULT: 0x800A03EC
                    if (value.Length > MAX_CHAR_LENGTH)
                    {
                        // Long values of fields with Extra are converted from HTML before the cut,
                        // so the limit applies to the visible text.
                        value = isExtra ? FixHtml(value) : value;
                        value = value.Substring(0, Math.Min(value.Length, MAX_CHAR_LENGTH));
                    }

                    value = FixUsersNames(value);
                    if (isExtra)
                    {
                        value = FixHtml(value);
                    }
                }
                else
                {
                    value = "";
                }

                FieldDataTypeEnum dataType = FieldDataTypeEnum.Text;
                string extra = "";
                // The data type and Extra come from the template fields when available, otherwise
                // from FieldCache. Only plain Text values get FixRtlText.
                if (TemplatesFields != null)
                {
                    Field fld = TemplatesFields.Fields.Find(x => x.FieldID == column.FieldID);
                    if (fld != null)
                    {
                        dataType = (FieldDataTypeEnum)fld.DataType;
                        extra = fld.Extra;
                    }
                }
                else
                {
                    var fld = SelraNia.Common.Entities.FieldCache.GetField(column.FieldID);
                    if (fld != null)
                    {
                        dataType = fld.DataType;
                        extra = fld.Extra;
                    }
                }
                if (dataType == FieldDataTypeEnum.Text)
                {
                    value = FixRtlText(value, Common.Resources.Strings.Value);
                }

                // publicView values are "a|b" entries separated by "||". The first part of each
                // entry joins the shown text on new lines and the second part goes to the URL
                // builder. "A|1||B|2" shows "A\nB".
                if (extra.StartsWith("publicView: "))
                {
                    //remove tag and get fields
                    string newVal = "";
                    string delimiter = "";
                    string FieldValue = null;
                    FieldValue = item.GetCustomFieldValue(fieldID, DelegateID, false, null, "he-IL");
                    if (FieldValue != null)
                    {
                        foreach (var viewItems in FieldValue.Split(new string[] { "||" }, StringSplitOptions.None))
                        {
                            var viewFields = viewItems.Split(new char[] { '|' });
                            if (viewFields.Length >= 2)
                            {
                                var viewTxt = viewFields[1];
                                var viewID = viewFields[0];

                                newVal = newVal + delimiter + viewFields[0];
                                delimiter = "\n";

                                // Each entry adds a link to the cell while the sheet is under the
                                // link limit. After that the text is written plainly.
                                if (sheet.HyperLinks.Count < MAX_HYPERLINKS_LENGTH)
                                {
                                    var hyperLink = sheet.HyperLinks.Add(cell);
                                    hyperLink.Type = ExcelHyperLinkType.Url;
                                    var linkAddress = String.IsNullOrWhiteSpace(BaseUrl)
                                        ? GetClientURL(viewFields[1], DelegateID.ToString(), false)//viewFields[1]-viewID
                                        : GetDashboardURL(viewFields[1], DelegateID.ToString());
                                    hyperLink.Address = linkAddress;

                                    hyperLink.TextToDisplay = FixHtml(newVal);
                                }
                                else
                                {
                                    cell.Text = FixHtml(newVal);
                                }
                            }
                        }
                    }

                    if (newVal != "")
                    {
                        value = newVal;
                        WrapText(cell);
                    }
                }
                else if (extra.StartsWith("ABSeperator_") && TemplatesFields != null && TemplatesFields.FieldDefaults != null)
                {
                    //seperator needs to get text from constant value
                    var FieldDefault = TemplatesFields.FieldDefaults.FirstOrDefault(f => f.CustomFieldID == column.FieldID && f.TemplateID == item.Template.ID);
                    if (FieldDefault != null && FieldDefault.Value != null)
                    {
                        value = FixHtml(FieldDefault.Value);
                    }
                }

                cell.Text = value;

                ShowForEdit(cell);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text:{value}", ex);
            }

            string responseValue = "";
            try
            {
                if (ResponseFieldsDic.ContainsKey(column.FieldID))
                {
                    //write response fields to cells
                    responseValue = GetTextByFieldID(item, column.FieldID);

                    IRange responseCell = sheet.Range[line, cell.Column + 1];
                    responseCell.Text = responseValue;
                    SetCellStyle(responseCell);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text2:{responseValue}", ex);
            }
        }


        private void SetCellStyle(IRange cell, bool isRtl = true, bool wrapText = true)
        {

            // A Hebrew delegate always gets right-to-left and right alignment. For a Hebrew
            // principal, isRtl must also be true.
            if (Delegate != null)
            {
                if (Delegate.Lang == "he-IL")
                {
                    cell.CellStyle.ReadingOrder = ExcelReadingOrderType.RightToLeft;
                    cell.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                }
            }
            else
            {
                if (Principal.Lang == "he-IL" & isRtl)
                {
                    cell.CellStyle.ReadingOrder = ExcelReadingOrderType.RightToLeft;
                    cell.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                }
            }
            // Every styled cell is top-aligned with a thin gray border.
            cell.VerticalAlignment = ExcelVAlign.VAlignTop;

            cell.BorderAround(ExcelLineStyle.Thin, Color.FromArgb(128, 128, 128));
            
            // Rows are auto-fitted only for new Excel files. PDF exports and reopened files keep
            // their row heights.
            if(!isPdf)
            {
                if (OldFile == null || OldFile.Length == 0)
                {
                    cell.AutofitRows();
                }
            }

            if (wrapText)
            {
                WrapText(cell);
            }
        }
        #region Parent
        /// <summary>
        /// Handle Parent Field
        /// </summary>
        /// <param name="DataSheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void HandleParentField(IWorksheet DataSheet, IRange cell, Item item, int line, ColumnItem column)
        {
            // Parent values come from the first entry of item.ParentItems and are always
            // read-only.
            string text = "";
            if (column.FieldID > 0)
            {
                // Custom parent fields are dispatched by the name of their data type, matched
                // against the BOOL, DATE and FLOAT keys. Other types print the stored text after
                // HTML cleanup.
                if (ParentFormatDic.ContainsKey(((FieldDataTypeEnum)column.DataType).ToString()))
                {
                    ParentFormatDic[((FieldDataTypeEnum)column.DataType).ToString()](DataSheet, cell, item, line, column);
                }
                else
                {
                    if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null &&
                        item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                    {
                        var field = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                        text = field;
                        if (text != null && text.Length > MAX_CHAR_LENGTH)
                        {
                            // Long text is converted from HTML before the cut, so the limit
                            // applies to visible characters.
                            text = FixHtml(text).Substring(0, Math.Min(FixHtml(text).Length, MAX_CHAR_LENGTH));
                        }
                    }
                    cell.Text = FixHtml(text);
                    ShowForEdit(cell, false);
                }
            }
            else
            {
                if (!String.IsNullOrEmpty(column.Name))
                {
                    // System parent fields are dispatched by column name. Names without a
                    // formatter print the stored text directly.
                    if (ParentFormatDic.ContainsKey(column.Name))
                    {
                        ParentFormatDic[column.Name](DataSheet, cell, item, line, column);
                    }
                    else
                    {
                        if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey(column.Name))
                        {
                            var field = item.ParentItems[0].Fields[column.Name].Value;
                            text = field;

                            if (text != null && text.Length > MAX_CHAR_LENGTH)
                            {
                                text = FixHtml(text).Substring(0, Math.Min(FixHtml(text).Length, MAX_CHAR_LENGTH));
                            }
                        }

                        cell.Text = FixHtml(text);
                        ShowForEdit(cell, false);
                    }
                }
            }
        }

        /// <summary>
        /// Bring the value of the desription field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentDescriptionFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";


            // Widens a default-width column to 75 only when the parent has a description.
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var field = item.ParentItems[0].Fields[column.Name].Value;
                text = field;

                if(cell.ColumnWidth==15)
                {
                    cell.ColumnWidth = 75;
                }

                if (text != null && text.Length > MAX_CHAR_LENGTH)
                {
                    text = FixHtml(text).Substring(0, Math.Min(FixHtml(text).Length, MAX_CHAR_LENGTH));
                }
            }

            cell.Text = FixHtml(text);
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of the bool field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentBoolFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";


            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    Shared.Web.Common.Entities.Templates.ParentFieldValue field = item.ParentItems[0].Fields[column.FieldID.ToString()];
                    // The stored value picks a resource string such as "YesNo1". A missing
                    // resource gives an empty cell.
                    text = Common.Resources.Strings.ResourceManager.GetString("YesNo" + field.Value, Common.Resources.Strings.Culture);
                }
            }

            if (string.IsNullOrEmpty(text))
            {
                text = "";
            }

            cell.Text = text;

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of the date and time field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentDateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    string field = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                    // Unlike the item's own dates, the time setting here is the report-wide
                    // UseDateTime, not the per-template one.
                    if (UseDateTime)
                    {
                        text = GetDateTimeFormat(field);
                    }
                    else {
                        text = GetDateFormat(field);
                    }
                }
            }
            if (string.IsNullOrEmpty(text))
            {
                text = "";
            }

            cell.Text = text;

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of the number field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentFloatFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    string field = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                    text = field;
                }
            }

            if (string.IsNullOrEmpty(text))
            {
                text = "";
            }

            cell.Text = text;
            // The value stays text and the "0.00" format is set on the cell.
            cell.NumberFormat = "0.00";

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of the DOC ID field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentDocIDFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var field = item.ParentItems[0].Fields[column.Name].Value;
                text = field;
            }

            // A parent ID becomes a link to the parent item while under the link limit, otherwise
            // plain text. Empty values are never linked.
            if (!String.IsNullOrEmpty(text) && sheet.HyperLinks.Count < MAX_HYPERLINKS_LENGTH)
            {
                var hyperLink = sheet.HyperLinks.Add(cell);
                hyperLink.Type = ExcelHyperLinkType.Workbook;
                hyperLink.Address = cell.AddressGlobal;

                var linkAddress = String.IsNullOrWhiteSpace(BaseUrl)
                    ? GetClientURL(text, DelegateID.ToString(), false)
                    : GetDashboardURL(text, DelegateID.ToString());

                hyperLink.Address = "";
                hyperLink.Type = ExcelHyperLinkType.Url;
                hyperLink.Address = linkAddress;

                hyperLink.TextToDisplay = text;
                cell.VerticalAlignment = ExcelVAlign.VAlignTop;
            }
            else
            {
                cell.Text = text;
            }

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of the Priority field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentPriorityFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var field = item.ParentItems[0].Fields[column.Name].Value;
                int priorityValue;
                // Values that do not parse as integers leave the cell empty.
                if (int.TryParse(field, out priorityValue))
                {
                    text = Shared.Resources.Enums.PriorityEnum.ResourceManager.GetString(((PriorityEnum)priorityValue).ToString());
                }
            }
            cell.Text = text;

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of the Status field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentStatusFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var field = item.ParentItems[0].Fields[column.Name].Value;
                int statusValue;
                if (int.TryParse(field, out statusValue))
                {
                    text = Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(((StatusEnum)statusValue).ToString());
                }
            }
            cell.Text = text;

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of the DocType field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentDocTypeFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                Shared.Web.Common.Entities.Templates.ParentFieldValue field = item.ParentItems[0].Fields[column.Name];
                // "1" shows Task and any other stored value shows Meeting.
                text = field.Value == "1" ? Common.Resources.Strings.Task : Common.Resources.Strings.Meeting;
            }

            cell.Text = text;

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of the template name field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentTemplateNameFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";

            // The parent's template name comes from its Template object, not from Fields.
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Template != null)
            {
                text = item.ParentItems[0].Template.Name;
            }

            cell.Text = text;
            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of some system dates from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentSystemDateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                // All system dates of the parent share this formatter and the report-wide time
                // setting.
                var field = item.ParentItems[0].Fields[column.Name].Value;
                if (UseDateTime)
                {
                    text = GetDateTimeFormat(field);
                }
                else {
                    text = GetDateFormat(field);
                }
            }
            if (string.IsNullOrEmpty(text))
            {
                text = "";
            }

            cell.Text = text;

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of the appears in field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentAppearsInFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var field = item.ParentItems[0].Fields[column.Name].Value;
                text = field;
            }

            // Same "DocID=Subject" handling as AppearsInFormatter. Only the first well-formed pair
            // is shown.
            if (!string.IsNullOrWhiteSpace(text))
            {
                string[] pieces = text.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                text = "";

                string delimiter = "";
                foreach (var p in pieces)
                {
                    var po = p.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (po.Length == 2)
                    {
                        if (sheet.HyperLinks.Count < MAX_HYPERLINKS_LENGTH)
                        {
                            text = text + delimiter + po[1]; //Subject
                            delimiter = ", ";
                            var hyperLink = sheet.HyperLinks.Add(cell);
                            hyperLink.Type = ExcelHyperLinkType.Url;
                            var linkAddress = String.IsNullOrWhiteSpace(BaseUrl)
                                ? GetClientURL(po[0], DelegateID.ToString(), false) //po[0]-DocID
                                : GetDashboardURL(po[0], DelegateID.ToString());
                            hyperLink.Address = linkAddress;

                            hyperLink.TextToDisplay = text;
                            break;
                        }
                        else
                        {
                            cell.Text = text;
                            break;
                        }
                    }
                }
                WrapText(cell);
            }

            ShowForEdit(cell, false);
        }

        /// <summary>
        /// Bring the value of the activity field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentActivitiesFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string comments = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey("Activities"))
            {
                try
                {
                    // The stored JSON may contain ” where quotes belong. They are restored before
                    // parsing.
                    string field = item.ParentItems[0].Fields["Activities"].Value;
                    List<Activity> activities = JSONHelper.ToObject<List<Activity>>(field.Replace("”", "\""));

                    // The cell is left untouched when the parent has no Activities entry.
                    if (cell.ColumnWidth == 15)
                    {
                        cell.ColumnWidth = 75;
                    }

                    string userStatus = "";
                    if (activities != null && activities.Count > 0)
                    {
                        List<Activity> ac = activities.FindAll(i => i.ActivityType != ActivityTypeEnum.Comment);
                        comments = GetActivitiesText(ac, Design.LimitUpdates, column);
                    }

                    if (comments != null && comments.Length > MAX_CHAR_LENGTH)
                    {
                        comments = comments.Substring(0, MAX_CHAR_LENGTH);
                    }

                    cell.Text = comments;
                    WrapText(cell);
                    ShowForEdit(cell, false);

                }
                catch (Exception ex)
                {
                    Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text:{comments}", ex);
                }
            }
        }

        /// <summary>
        /// Bring the value of the activity field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentCommentsFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string comments = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey("Activities"))
            {
                try
                {
                    string field = item.ParentItems[0].Fields["Activities"].Value;
                    List<Activity> activities = JSONHelper.ToObject<List<Activity>>(field.Replace("”", "\""));

                    if (cell.ColumnWidth == 15)
                    {
                        cell.ColumnWidth = 75;
                    }

                    string userStatus = "";
                    if (activities != null && activities.Count > 0)
                    {
                        // Only plain Comment entries are listed here, not SetComment.
                        List<Activity> ac = activities.FindAll(i => i.ActivityType == ActivityTypeEnum.Comment);
                        comments = GetActivitiesText(ac, Design.LimitComments, column);
                    }
                    if (comments != null && comments.Length > MAX_CHAR_LENGTH)
                    {
                        comments = comments.Substring(0, MAX_CHAR_LENGTH);
                    }
                    cell.Text = comments;
                    WrapText(cell);
                    ShowForEdit(cell, false);

                }
                catch (Exception ex)
                {
                    Log.ServerLog.Error($"Error in formater cell:{cell.AddressGlobal}, DocID: {item.DocID}, ColumnName: {column.Name} Text:{comments}", ex);
                }
            }
        }

        /// <summary>
        /// Bring the value of the actual duration field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentActualWorkDurationFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string field = item.ParentItems[0].Fields[column.Name].Value;
                    string daysHours = "";
                    float num;
                    // Values that do not parse as floats leave the cell empty. When time is not in
                    // use, hours become days rounded to 2 places, so 36 becomes 1.5.
                    if (!String.IsNullOrEmpty(field) && float.TryParse(field, out num))
                    {
                        text = num.ToString();
                        if (!UseDateTime)
                        {
                            text = Math.Round(num / 24, 2).ToString();
                        }
                    }
                }

                cell.Text = text;
                ShowForEdit(cell, false);
            }
        }

        /// <summary>
        /// Bring the value of the user actual duration field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentUserActualWorkDurationFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string field = item.ParentItems[0].Fields[column.Name].Value;
                    string daysHoursTotal = "";
                    if (!String.IsNullOrEmpty(field))
                    {
                        // Same reformatting as the item's own value: "A: 5, B: 3" becomes
                        // "A:\n5\n\nB:\n3".
                        text = field.Replace(": ", ":\n").Replace(", ", "\n\n");
                    }
                }

                cell.Text = text;

                WrapText(cell);
                ShowForEdit(cell, false);
            }
        }

        /// <summary>
        /// Bring the value of the Performing Delegate field from the parent item
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private void ParentPerformingDelegateFormatter(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column)
        {
            string text = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string field = item.ParentItems[0].Fields[column.Name].Value;
                    string userActualDuration = "";
                    if (!String.IsNullOrEmpty(field))
                    {
                        // The value holds "name|inner" pairs separated by commas.
                        List<string> fieldPieces = field.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        foreach (string piece in fieldPieces)
                        {
                            List<string> pieces = piece.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                            if (pieces.Count > 1)
                            {
                                // When the parent's TOIds list has one entry, only the inner name
                                // is kept. Otherwise each pair is one line, "name: inner" or just
                                // "name" when both parts match.
                                if (item.ParentItems[0].Fields["TOIds"].Value.Split(new string[] { ",", }, StringSplitOptions.None).ToList().Count == 1)
                                {
                                    text = pieces[1];
                                }
                                else {
                                    text = text + userActualDuration + pieces[0] + (pieces[0] != pieces[1] ? ": " + pieces[1] : "");
                                    userActualDuration = "\n";
                                }
                            }
                        }
                    }

                }
                cell.Text = text;

                WrapText(cell);
                ShowForEdit(cell, false);
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// delegeta dfunctions for doin custom formatting for each report also for upload
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="cell"></param>
        /// <param name="item"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        private delegate void GetFormat(IWorksheet sheet, IRange cell, Item item, int line, ColumnItem column);

        #endregion
    }
}
