/*
 * Renders a list of items into a paged, table-shaped PDF report with Aspose.Pdf and returns it as
 * a MemoryStream. CreateReportPDF is the entry point: it picks the language and text direction,
 * creates a page with header and footer, prepares column data through UpdateData, and then
 * AddTableItemsToPage writes a header row, group headings, one row per item and aggregate footers.
 * Each item cell comes from a writer method chosen through lookup tables that InitValues fills
 * once: by system column name, by custom-field data type, or, for parent-item columns, by data
 * type name or column name. IsRTL and the two alignment fields must be set, as CreateReportPDF
 * does, before any header, footer or cell is built.
 */
using SelraNia.Common;
using SelraNia.Common.Entities;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using Aspose.Pdf;
using Aspose.Pdf.Text;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using H = Aspose.Pdf.HorizontalAlignment;
using C = Aspose.Pdf.Color;
using S = Aspose.Pdf.Text.FontStyles;
using GA = SelraNia.Common.Types.FieldDataTypeEnum;
using Field = SelraNia.Common.Entities.Field;
using WebHyperlink = Aspose.Pdf.WebHyperlink;
using UserStatus = SelraNia.Shared.Web.Common.Entities.UserStatus;
using ReportCaptions = SelraNia.Shared.Resources.Lists.ReportCaptions;
using SelraNia.Shared.Resources.Lists;



namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Builds on BaseReportLogic for the report settings and helpers it reads without declaring
    /// them here (Principal, Delegate, Design, GroupingField, ColumnsDic, FieldsPropertiesDic,
    /// ResponseFieldsDic, the date formats, MAX_CHAR_LENGTH and the text fix-up methods); this
    /// class adds the PDF layout and one writer method per kind of column.
    /// </summary>
    public class PDFReportLogic : BaseReportLogic
    {
        /// <summary>
        /// Signature of a writer for one custom field: it reads the item and column and appends its
        /// cell, or cells when reply values exist, to the row. Chosen by the field's data type
        /// through CustomFormatValueDic.
        /// </summary>
        private delegate void GetValueDelegate(Item item, ColumnItem column, Aspose.Pdf.Row row);
        /// <summary>
        /// Same shape as GetValueDelegate, but used for system columns and parent-item columns,
        /// which are looked up by a string key rather than by data type.
        /// </summary>
        private delegate void GetValueSystem(Item item, ColumnItem column, Aspose.Pdf.Row row);
        /// <summary>
        /// Data type to writer map for custom fields; MLTEXT and AUTOINC reuse the TEXT writer, so
        /// all three go through GetTEXTValue.
        /// </summary>
        Dictionary<FieldDataTypeEnum, GetValueDelegate> CustomFormatValueDic;
        /// <summary>
        /// Alignment for the end side of a line: CreateReportPDF sets it to H.Right for
        /// left-to-right reports and H.Left when IsRTL, so layout code that asks for "right" gets
        /// the mirrored side in right-to-left reports. Unset until CreateReportPDF runs.
        /// </summary>
        public H _horizontalAlignmentRight;
        /// <summary>
        /// Mirror of _horizontalAlignmentRight: H.Left for left-to-right reports and H.Right when
        /// IsRTL; used for cell text, titles and group headings.
        /// </summary>
        public H _horizontalAlignmentLeft;
        /// <summary>
        /// Writers for parent-item columns. HandleParentField looks custom parent fields up by
        /// their data type name ("BOOL", "DATE", "FLOAT") and system parent fields by column name,
        /// so both kinds of key live in this one dictionary.
        /// </summary>
        private Dictionary<string, GetValueSystem> ParentFormatValueDic { get; set; }
        /// <summary>
        /// Writers for system columns, keyed by column name. Several names share a writer, for
        /// example "Folder" and "FolderName", "ParentItems" and "AppearsIn", "UserActivities" and
        /// "Comments".
        /// </summary>
        private Dictionary<string, GetValueSystem> FormatValueDic { get; set; }
        /// <summary>
        /// Relative column widths keyed by the internal column name that SetColumnsToTable builds;
        /// they are only consulted when the field properties gave a width of exactly 15.
        /// </summary>
        private Dictionary<string, float> ColumnDefaultWidth { get; set; }
        /// <summary>
        /// Set to true by CreateReportPDF when the chosen language is "he-IL"; it drives document
        /// direction, the reversed column order and the header and footer placement.
        /// </summary>
        public bool IsRTL { get; set; }

        #region CreationHelpers

        /// <summary>
        /// Turns one cell value into styled text fragments, one per line. Null or empty input
        /// returns an empty array, which leaves the cell with no paragraphs. Only "\r\n" splits
        /// lines; a bare "\n" stays inside one fragment.
        /// </summary>
        private TextFragment[] GetDefulteCellTextPDF(string str, C color = null)
        {
            List<TextFragment> actions = new List<TextFragment>();
            if (!string.IsNullOrEmpty(str))
            {
                // Each "\r\n" gets a trailing space before splitting so that blank lines survive
                // RemoveEmptyEntries: "a\r\n\r\nb" becomes "a\r\n \r\n b", splits into "a", " ", "
                // b", and after Trim yields "a", "" and "b", keeping the empty line between them.
                // "&nbsp;" is dropped and the right-to-left mark U+200F becomes a space.
                string[] array = str.Replace("&nbsp;", "").Replace('\u200F', ' ').Replace("\r\n", "\r\n ").Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string toOutput in array)
                {

                    TextFragment textFragment2 = new TextFragment();
                    textFragment2.TextState.FontSize = 9f;
                    // The font is looked up again for every fragment; all body text in this report
                    // uses Tahoma at 9 points.
                    Aspose.Pdf.Text.Font font = FontRepository.FindFont("Tahoma");
                    textFragment2.TextState.Font = font;
                    textFragment2.Text = toOutput.Trim();
                    // Six points of left and right padding inside the cell; the vertical spacing
                    // comes from the cell margin set by the callers.
                    textFragment2.Margin = new MarginInfo(6.0, 0.0, 6.0, 0.0);
                    textFragment2.HorizontalAlignment = this._horizontalAlignmentLeft;
                    textFragment2.TextState.LineSpacing = 2.5f;
                    textFragment2.TextState.CharacterSpacing = 0.15f;
                    // A null color means black; GetDueDateValue and GetOriginalDueDateValue pass
                    // red for overdue open items.
                    textFragment2.TextState.ForegroundColor = ((color == null) ? C.Black : color);
                    actions.Add(textFragment2);

                }
            }
            return actions.ToArray();
        }

        /// <summary>
        /// Appends one cell whose every line links to the given URL, underlined and in a fixed link
        /// colour. With an empty str the cell has no fragments, so no link shows.
        /// </summary>
        private void CreateCellHyperlinkPDF(Aspose.Pdf.Row row, string str, string hyperlink)
        {
            var cell = new Aspose.Pdf.Cell();
            var textList = GetDefulteCellTextPDF(str);
            cell.Margin = new MarginInfo(0, 3, 0, 3);
            foreach (var text in textList)
            {
                // The link is set per fragment because each line of the value is a separate
                // TextFragment; a multi-line value therefore produces several links to the same
                // target.
                text.Hyperlink = new WebHyperlink(hyperlink);
                text.TextState.Underline = true;
                text.TextState.ForegroundColor = Aspose.Pdf.Color.Parse("#0218ff");
                cell.Paragraphs.Add(text);
            }
            row.Cells.Add(cell);
        }
        /// <summary>
        /// The common path for item cells: splits the value into lines via GetDefulteCellTextPDF
        /// and appends exactly one cell to the row, even when the value is null or empty, which
        /// keeps the row's cells aligned with the header.
        /// </summary>
        private void CreateCellPDF(Aspose.Pdf.Row row, string str, C color = null)
        {
            var cell = new Aspose.Pdf.Cell();
            cell.Margin = new MarginInfo(0, 3, 0, 3);
            var textList = GetDefulteCellTextPDF(str, color);
            foreach (var text in textList)
            {
                cell.Paragraphs.Add(text);
            }
            row.Cells.Add(cell);
        }

        /// <summary>
        /// Fills the four lookup tables the row writers depend on. Each table is only created while
        /// still null, so calling this again keeps existing entries. The constructor calls it, so
        /// the tables are ready before any row is written.
        /// </summary>
        void InitValues()
        {
            if (FormatValueDic == null)
            {
                if (FormatValueDic == null)
                {
                    FormatValueDic = new Dictionary<string, GetValueSystem>()
                {
                { "ID", GetIdValue },
                { "CreatedByDelegate", GetCreatedByValue },
                { "From", GetFromValue },
                { "TO", GetToValue},
                { "CC", GetCCValue},
                { "Priority", GetPriorityValue},
                { "ItemStatus", GetItemStatusValue},
                { "Status", GetStatusValue},
                { "UserStatus", GetUsersStatusValue},
                { "DocType", GetDocTypeValue},
                { "Subject", GetSubjectValue},
                { "Description", GetDescriptionValue},
                { "AttachCount", GetAttachCountValue},
                { "TemplateName", GetTemplateNameValue},
                { "Folder", GetFolderValue},
                { "FolderName", GetFolderValue},
                { "CreatedOn", GetCreatedOnValue},
                { "StartDate", GetStartDateValue},
                { "MeetingDate", GetMeetingDateValue},
                { "DueDate", GetDueDateValue},
                { "EndDate", GetEndDateValue},
                { "OriginalDueDate", GetOriginalDueDateValue},
                { "ModifiedOn", GetModifiedOnValue},
                { "StatusDate", GetStatusDateValue},
                { "PublishedDate", GetPublishedDateValue},
                { "CompletionDate", GetCompletionDateValue},
				{ "ScheduledTo", GetScheduledToValue},
                { "ParentItems", GetAppearsInValue},
                { "AppearsIn", GetAppearsInValue},
                { "SubItems", GetSubItemsValue},
                { "Activities", GetActivitiesValue},
                { "UserActivities", GetUserActivitiesValue},
                { "Comments", GetUserActivitiesValue},
                { "Comment", GetCommentValue},
                { "UpdateStatus", GetUpdateStatusValue},
                { "PerformingDelegate", GetPerformingDelegateValue},
                { "ActualWorkDuration", GetActualWorkDurationValue},
                { "UserActualWorkDuration", GetUserActualWorkDurationValue},
                { "LateTime", LateTimeFormatter },

                };
                }
                // Created only inside the branch where FormatValueDic was null, so both system and
                // custom tables are filled together on the first call.
                if (CustomFormatValueDic == null)
                {
                    CustomFormatValueDic = new Dictionary<GA, GetValueDelegate>
                {
                    {GA.BOOL, GetBoolValue},
                    {GA.DATE, GetDateValue},
                    {GA.FLOAT, GetFLOATValue},
                    {GA.TEXT, GetTEXTValue },
                    {GA.LOOKUP, GetLOOKUPValue },
                    {GA.MLTEXT, GetTEXTValue },
                    {GA.AUTOINC, GetTEXTValue },

                };
                }
            }
            // Parent-item writers; "ItemStatus" and "Status" both use ParentStatusValue, and all
            // system date names share ParentSystemDateValue.
            if (ParentFormatValueDic == null)
            {
                ParentFormatValueDic = new Dictionary<string, GetValueSystem>()
                {
                { "BOOL", ParentBoolValue },
                { "DATE", ParentDateValue },
                { "FLOAT", ParentFloatValue },
                { "DocID", ParentDocIDValue },
                { "Priority", ParentPriorityValue},
                { "ItemStatus", ParentStatusValue},
                { "Status", ParentStatusValue},
                { "DocType", ParentDocTypeValue},
                { "TemplateName", ParentTemplateNameValue},
                { "CreatedOn", ParentSystemDateValue},
                { "StartDate", ParentSystemDateValue},
                { "MeetingDate", ParentSystemDateValue},
                { "DueDate", ParentSystemDateValue},
                { "OriginalDueDate", ParentSystemDateValue},
                { "ModifiedOn", ParentSystemDateValue},
                { "StatusDate", ParentSystemDateValue},
                { "PublishedDate", ParentSystemDateValue},
                { "CompletionDate", ParentSystemDateValue},
				{ "ScheduledTo", ParentSystemDateValue},
                { "AppearsIn", ParentAppearsInValue},
                { "Activities", ParentActivitiesValue},
                { "Comments", ParentCommentsValue},
                { "Description", ParentDescriptionValue},
                { "PerformingDelegate", ParentPerformingDelegateValue},
                { "ActualWorkDuration", ParentActualWorkDurationValue},
                { "UserActualWorkDuration", ParentUserActualWorkDurationValue},
                };
            }
            // Widths are relative units, not points; SetColumnsToTable scales the whole set so
            // that the columns fill the page width.
            if (ColumnDefaultWidth == null)
            {
                ColumnDefaultWidth = new Dictionary<string, float>()
                {
                { "Subject", 75f },
                { "Description", 75f },
                { "Activities", 75f},
                { "Comment", 30f},
                { "UpdateStatus", 42f},
                { "ParentDescription", 75f},
                { "ParentActivities", 75f },
                { "ParentComments", 75f },
                };
            }
        }

        #endregion //CreationHelpers

        #region CreatePDF

        /// <summary>
        /// Side margin in points used for the page, header and footer, and subtracted twice from
        /// the page width when sizing columns.
        /// </summary>
        public readonly int _margin = 10;

        /// <summary>
        /// Passes every setting to BaseReportLogic unchanged and then builds the lookup tables, so
        /// a new instance is ready for CreateReportPDF.
        /// </summary>
        public PDFReportLogic(long delegateID, PrincipalItem principal, TemplatesFields templatesFieldsFields, bool useDateTime, List<GroupingItem> groupingField, string sortField, int sortOrder, ReportDesign design, byte[] oldFile = null, string baseUrl = "", int numberOfNewLines = 5, PrincipalItem delegateItem = null) : base(delegateID, principal, templatesFieldsFields, useDateTime, groupingField, sortField, sortOrder, design, oldFile, baseUrl, numberOfNewLines, delegateItem)
        {
            InitValues();
        }

        /// <summary>
        /// Writes the cell for a column that shows a value of the item's first parent. A dedicated
        /// writer from ParentFormatValueDic is used when one matches; otherwise the parent's raw
        /// field value is shown, or an empty cell when there is no parent or no such field.
        /// </summary>
        void HandleParentField(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string enStr = "";
            // FieldID above zero means a custom field: its parent value is keyed by the field ID
            // as a string and its writer by the data type name.
            if (column.FieldID > 0)
            {
                // For example a DATE custom field maps to "DATE" and goes to ParentDateValue; a
                // TEXT field finds no entry and falls through to the raw value below.
                if (ParentFormatValueDic.ContainsKey(((FieldDataTypeEnum)column.DataType).ToString()))
                {
                    ParentFormatValueDic[((FieldDataTypeEnum)column.DataType).ToString()]?.Invoke(item, column, row);
                    return;
                }
                // Only the first parent is read; items with several parents show just
                // ParentItems[0].
                if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                    item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    var value = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                    enStr = value;
                    // Long values are cleaned with FixHtml first and then cut to MAX_CHAR_LENGTH
                    // characters, so the limit applies to the cleaned text.
                    if (enStr != null && enStr.Length > MAX_CHAR_LENGTH)
                    {
                        enStr = FixHtml(enStr).Substring(0, Math.Min(FixHtml(enStr).Length, MAX_CHAR_LENGTH));
                    }
                }
                // FixHtml runs on every custom parent value, including short ones and the empty
                // default.
                enStr = FixHtml(enStr);
                CreateCellPDF(row, enStr);
            }
            else
            {
                // System parent columns are matched by column name, such as "Priority" or
                // "DueDate".
                if (ParentFormatValueDic.ContainsKey(column.Name))
                {
                    ParentFormatValueDic[column.Name]?.Invoke(item, column, row);
                    return;
                }
                if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null && item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    var value = item.ParentItems[0].Fields[column.Name].Value;
                    enStr = value;
                    if (enStr != null && enStr.Length > MAX_CHAR_LENGTH)
                    {
                        enStr = FixHtml(enStr).Substring(0, Math.Min(FixHtml(enStr).Length, MAX_CHAR_LENGTH));
                    }
                }
                // Unlike the custom branch, short system values are written without FixHtml; only
                // values longer than MAX_CHAR_LENGTH are cleaned.
                CreateCellPDF(row, enStr);
            }
        }

        /// <summary>
        /// Header cell: bold 9-point text, centred, on a fixed grey background. Called once per
        /// column by SetColumnsToTable, in column order.
        /// </summary>
        public void CreateHeaderCellPDF(Aspose.Pdf.Row row, string str)
        {
            var cell = new Aspose.Pdf.Cell();
            cell.Alignment = H.Center;
            cell.BackgroundColor = Aspose.Pdf.Color.Parse("#e6e6e6");
            TextFragment textFragment = new TextFragment();
            Aspose.Pdf.Text.Font font = FontRepository.FindFont("Tahoma");
            textFragment.TextState.Font = font;
            textFragment.TextState.FontSize = 9f;
            textFragment.TextState.FontStyle = S.Bold;
            textFragment.Margin = new MarginInfo();
            textFragment.Margin.Top = 5;
            textFragment.Text = str;
            textFragment.VerticalAlignment = VerticalAlignment.Center;
            cell.Paragraphs.Add(textFragment);
            row.Cells.Add(cell);
        }
        /// <summary>
        /// Builds the "created on" line for the page header from the current server time at the
        /// moment of rendering, formatted by GetDateTimeFormat.
        /// </summary>
        public TextFragment GetTextCreateOn()
        {
            TextFragment text2 = new TextFragment();
            text2.TextState.FontSize = 9f;
            Aspose.Pdf.Text.Font font = FontRepository.FindFont("Tahoma");
            text2.TextState.Font = font;
            text2.Margin = new MarginInfo();
            text2.Margin.Top = 5;
            text2.HorizontalAlignment = _horizontalAlignmentRight;
            // In right-to-left reports the end side is the left, so the gap is put on the left
            // margin instead of the right.
            if (IsRTL)
            {
                text2.Margin.Left = _margin;
            }
            else
            {
                text2.Margin.Right = 7.0;
            }
            // Strings.CreatedOn is resolved in the current UI culture, which CreateReportPDF sets
            // before the header is built.
            text2.Text = string.Format("{0}: {1}", Strings.CreatedOn, GetDateTimeFormat(DateTime.Now));
            return text2;
        }
        /// <summary>
        /// Report title: 14-point bold underlined text at the start side of the header, 20 points
        /// below the top of the header.
        /// </summary>
        public TextFragment CreateTitlel(string str)
        {
            TextFragment text = new TextFragment();
            text.TextState.FontSize = 14f;
            Aspose.Pdf.Text.Font font = FontRepository.FindFont("Tahoma");
            text.TextState.Font = font;
            text.TextState.FontStyle = S.Bold;
            text.Text = str;
            text.TextState.Underline = true;
            text.Margin = new MarginInfo();
            text.Margin.Top = 20;
            text.Margin.Right = 0;
            text.Margin.Left = 0;
            // Inline so that the logo added after it in HeaderReportPDF can sit on the same line.
            text.IsInLineParagraph = true;
            text.HorizontalAlignment = _horizontalAlignmentLeft;
            return text;
        }

        /// <summary>
        /// Footer with the page counter and the name of the principal who created the report; the
        /// Document argument is not used.
        /// </summary>
        private void FooterReportPDF(Page page, Document doc)
        {
            page.Footer = new HeaderFooter();
            Aspose.Pdf.Text.Font font = FontRepository.FindFont("Tahoma");

            var textList = new List<TextFragment>();

            TextFragment textFragment = new TextFragment();

            textFragment.TextState.FontSize = 9f;
            textFragment.TextState.Font = font;
            // "$p" and "$P" are Aspose.Pdf placeholders replaced with the current page number and
            // the total page count, for example "3 / 7".
            textFragment.Text = "$p / $P";
            textFragment.HorizontalAlignment = H.Center;
            textFragment.IsInLineParagraph = true;
            textList.Add(textFragment);
            TextFragment textFragment2 = new TextFragment();
            textFragment2.TextState.FontSize = 9f;
            textFragment2.TextState.Font = font;
            textFragment2.Text = string.Format("{0}: {1}", Strings.CreatedBy, Principal.PrincipalName);
            textFragment2.HorizontalAlignment = _horizontalAlignmentRight;
            textFragment2.IsInLineParagraph = true;
            textList.Add(textFragment2);
            // Reversing puts the creator text first, so in right-to-left layout it ends up on the
            // opposite side from the left-to-right layout.
            if (IsRTL)
            {
                textList.Reverse();
            }
            textList.ForEach((t) => page.Footer.Paragraphs.Add(t));


            page.Footer.Margin = new MarginInfo();
            page.Footer.Margin.Left = this._margin;
            page.Footer.Margin.Right = this._margin;
        }

        /// <summary>
        /// Header with the title, an optional logo and the creation date line, in that order.
        /// </summary>
        private void HeaderReportPDF(Page page, string reportTitle)
        {
            page.Header = new HeaderFooter();
            page.Header.Margin = new MarginInfo();
            page.Header.Margin.Left = _margin;
            page.Header.Margin.Right = _margin;
            page.Header.Paragraphs.Add(CreateTitlel(reportTitle));

            // The logo is skipped when GetImagePath returns an empty string.
            string imgPath = ExportHelper.GetImagePath();
            if (imgPath != string.Empty)
            {

                Aspose.Pdf.Image logoImage = new Aspose.Pdf.Image();
                logoImage.File = imgPath;
                page.Header.Paragraphs.Add(logoImage);
                logoImage.Margin = new MarginInfo();
                // A negative top margin pulls the logo up by 25 points, onto the line of the
                // inline title, and it is pinned to 120 by 40 points at the end side.
                logoImage.Margin.Top = -25;
                logoImage.FixWidth = 120;
                logoImage.FixHeight = 40;
                logoImage.HorizontalAlignment = _horizontalAlignmentRight;
            }


            // Added last so the date line appears below the title and logo.
            page.Header.Paragraphs.Add(GetTextCreateOn());

        }
        /// <summary>
        /// Builds one table row for an item by running the matching writer for each column in
        /// order; each writer appends its own cell or cells. The isPdf argument is not read.
        /// </summary>
        private Aspose.Pdf.Row WriteLinePDF(List<ColumnItem> columns, Item item, bool isPdf = false)
        {
            Aspose.Pdf.Row newrow = new Aspose.Pdf.Row();
            // Lets a tall row, such as long descriptions or activity logs, split across pages
            // instead of moving whole to the next page.
            newrow.IsRowBroken = true;
            newrow.VerticalAlignment = VerticalAlignment.Top;
            for (int i = 0; i < columns.Count; i++)
            {
                ColumnItem column = columns[i];
                string name = column.Name;
                // Parent-item columns are handled separately because their values come from
                // item.ParentItems rather than from the item itself.
                if (column.Type == ColumnEnum.ParentField)
                {
                    HandleParentField(item, column, newrow);
                    continue;
                }
                else
                {
                    // Custom fields are dispatched by data type; no exception handling wraps these
                    // writers, so an exception thrown here propagates out of WriteLinePDF.
                    if (column.FieldID > 0)
                    {
                        FieldDataTypeEnum columnType = (FieldDataTypeEnum)column.DataType;
                        if (CustomFormatValueDic.ContainsKey(columnType))
                        {
                            CustomFormatValueDic[columnType]?.Invoke(item, column, newrow);
                        }
                        continue;
                    }
                    else
                    {
                        // System columns are dispatched by name through FormatValueDic.
                        if (FormatValueDic.ContainsKey(name))
                        {
                            try
                            {
                                FormatValueDic[name]?.Invoke(item, column, newrow);

                            }
                            catch (Exception e)
                            {
                                Log.ServerLog.Error("Error in formater cell:, DocID: " + item.DocID + ", ColumnName: " + column.Name, e);
                                // When a system writer throws, the error is logged with the DocID
                                // and column name and an empty cell is written so that column
                                // still has a cell.
                                CreateCellPDF(newrow, "");
                            }
                        }
                    }
                }
            }
            // Called only after every column writer has read the item.
            ClearData(item);
            return newrow;
        }
        /// <summary>
        /// Adds a page to the document with header, footer, orientation and margins. Header and
        /// footer are attached before the size is set, so landscape pages still get them.
        /// </summary>
        Page GetDefultePage(Document doc, string reportTitle)
        {
            Page page = doc.Pages.Add();
            HeaderReportPDF(page, reportTitle);
            FooterReportPDF(page, doc);
            // Landscape is made by swapping the A4 width and height, so later width calculations
            // from page.PageInfo.Width see the wider side.
            if (Design.PageOrientation == SelraNia.Shared.Web.Common.Entities.Enums.PageOrientationEnum.Horizontal)
            {
                page.PageInfo.Height = PageSize.A4.Width;
                page.PageInfo.Width = PageSize.A4.Height;
            }
            MarginInfo marginInfo = new MarginInfo();
            marginInfo.Left = this._margin;
            marginInfo.Right = this._margin;
            // The top margin of 70 points is larger than the other margins, keeping the table
            // below the header content.
            marginInfo.Top = 70.0;
            marginInfo.Bottom = this._margin;
            page.PageInfo.Margin = marginInfo;
            return page;
        }
        /// <summary>
        /// New document whose text direction follows IsRTL; IsRTL must already be set, which
        /// CreateReportPDF does before calling this.
        /// </summary>
        public Document GetDefaultDoc()
        {
            Document doc = new Document();
            doc.Direction = (IsRTL ? Direction.R2L : Direction.L2R);
            return doc;
        }

        /// <summary>
        /// Writes one header cell per column and sets the table's column widths. Titles are chosen
        /// in layers: resource caption or name, then template field labels, then field properties;
        /// the last one that yields a non-empty title wins.
        /// </summary>
        public void SetColumnsToTable(List<ColumnItem> columns, Aspose.Pdf.Row rowHeader, long templateID, List<FieldProperties> fieldsProperties, Table table, Page page, long viewID)
        {
            List<float> widthsList = new List<float>();
            string en = GetLang();
            Dictionary<string, ABFieldsLabel> labelDic = GetFieldsLabels(columns, viewID);
            foreach (ColumnItem column in columns)
            {
                // Starting width used when the field properties have no entry for this column.
                float width = 30f; //default Withth
                Log.ServerLog.Debug("CreatePDF - creating column " + column.Name + " with id " + column.FieldID);
                //English title
                string enStr = (column.Name == "DocID") ? "ID" : column.Name;
                // System columns (FieldID -1) take their caption from ReportCaptions by name, with
                // "DocID" looked up as "ID"; custom columns start with their column name.
                string title = (column.FieldID == -1) ? ReportCaptions.ResourceManager.GetString(enStr) : enStr;
                // Key used for FieldsPropertiesDic and ColumnDefaultWidth: for example a system
                // "Subject" column gives "Subject", custom field 42 gives "CF_42", and custom
                // field 42 shown from the parent gives "ParentItem_CF_42".
                string name = (column.Type == ColumnEnum.ParentField ? "ParentItem_" : "") + (column.FieldID == -1 ? column.Name : "CF_" + column.FieldID);

                // Labels are keyed by name for system columns and by field ID text for custom
                // ones, for example "42".
                var fieldkey = column.FieldID == -1 ? column.Name : column.FieldID.ToString();

                // A labels entry that fails to parse is logged and the title chosen so far is
                // kept, so one bad label does not stop the report.
                try
                {
                    if (labelDic.ContainsKey(fieldkey))
                    {
                        var values = labelDic[fieldkey];
                        if (!string.IsNullOrEmpty(values.Labels))
                        {
                            // Labels hold a JSON object keyed by language code; for example
                            // {"en-US":"Owner"} with GetLang returning "en-US" makes the title
                            // "Owner".
                            var dic = values.Labels.ToObject<Dictionary<string, string>>();
                            if (dic.ContainsKey(en) && !string.IsNullOrEmpty(dic[en]))
                            {
                                title = dic[en];
                                Log.GetLog().DebugFormat("Change Titel from labels. templateID:{0} , fieldID:{1} , newTitel:{2}", templateID, fieldkey, title);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.GetLog().Error($"Change Titel from labels failed", e);
                }
                // Field properties override both the title and the width; only the first property
                // entry for the key is used.
                if (FieldsPropertiesDic.ContainsKey(name))
                {
                    var field = FieldsPropertiesDic[name];
                    if (field.Count > 0)
                    {
                        // Only "he-IL" picks the Hebrew title; every other language uses the
                        // English title.
                        string titleHeader = (en == "he-IL") ? field[0].HebrewTitle : field[0].EnglishTitle;
                        if (!string.IsNullOrEmpty(titleHeader))
                        {
                            Log.GetLog().Debug("column title changed to: " + titleHeader + " - from field properties");
                            title = titleHeader;
                        }
                        width = field[0].Width;
                    }
                }
                // A default from ColumnDefaultWidth replaces the width only when the properties
                // gave exactly 15; for example "Subject" with width 15 becomes 75, while a column
                // with no properties entry keeps 30.
                if (ColumnDefaultWidth.ContainsKey(name) && width == 15f)
                {
                    width = ColumnDefaultWidth[name];
                }
                // Parent columns get the ParentItem caption and a dash as prefix; a null title
                // falls back to the English name.
                string str = ((column.Type == ColumnEnum.ParentField) ? $"{Strings.ParentItem}-" : "") + (title ?? enStr);
                widthsList.Add(width);
                CreateHeaderCellPDF(rowHeader, str);
            }
            // Widths are turned into shares of the usable width: page width minus both side
            // margins minus 1.5 per column. Example: widths 30, 75, 30 sum to 135; on a 595-point
            // page with 3 columns the usable width is 595 - (20 + 4.5) = 570.5, giving about
            // 126.8, 316.9 and 126.8 points.
            float newWidth = widthsList.Sum();
            double pageWidth = page.PageInfo.Width - (_margin * 2 + (columns.Count * 1.5));
            foreach (var item in widthsList)
            {
                var percentWidth = item / newWidth;
                // Aspose.Pdf reads ColumnWidths as a space-separated list, so each width is
                // appended with a trailing space in column order.
                table.ColumnWidths = table.ColumnWidths + (percentWidth * pageWidth) + " ";
            }

        }

        /// <summary>
        /// Builds an aggregate footer row with countCell cells; each cell shows every aggregate
        /// whose ColumnIndex matches its position, in bold with the given text colour on the given
        /// background.
        /// </summary>
        Aspose.Pdf.Row WriteFooterLine(List<ExcelAggregateItem> aggregates, int countCell, C backgroundColor, C textColor)
        {
            Aspose.Pdf.Row totalRow = new Aspose.Pdf.Row();

            for (int i = 0; i < countCell; ++i)
            {
                // Columns with no aggregate get an empty string, which produces a cell without
                // text but with the border.
                var aggItem = aggregates.Where(a => a.ColumnIndex == i);
                string strValue = string.Empty;
                Aspose.Pdf.Cell cell = new Aspose.Pdf.Cell();

                if (aggItem != null)
                {
                    foreach (ExcelAggregateItem item in aggItem)
                    {
                        // Several aggregates in one column are joined with ", ", and a title is
                        // prefixed only when present: {Title "Sum", Value 10} and {Title "", Value
                        // 4} give "Sum: 10, 4".
                        string append = string.IsNullOrEmpty(strValue) ? "" : ", ";
                        strValue += append + (string.IsNullOrEmpty(item.Title) ? "" : $"{item.Title}: ") + item.Value;
                    }
                }

                // Cell borders use the row's background colour so the inner dividers blend in;
                // only the outer edges are drawn in black below.
                cell.Border = new BorderInfo(BorderSide.Box, 0.7f, backgroundColor);
                var cellTexts = GetDefulteCellTextPDF(strValue);
                foreach (var cellText in cellTexts)
                {
                    cellText.TextState.ForegroundColor = textColor;
                    cellText.TextState.FontStyle = S.Bold;
                    cell.Paragraphs.Add(cellText);
                }

                totalRow.Cells.Add(cell);
            }

            // Guards against countCell of zero, where there is no first or last cell to give a
            // black outer edge.
            if (totalRow.Cells.Count > 0)
            {
                totalRow.Cells[0].Border.Left = new GraphInfo();
                totalRow.Cells[0].Border.Left.Color = C.Black;
                totalRow.Cells[totalRow.Cells.Count - 1].Border.Right = new GraphInfo();
                totalRow.Cells[totalRow.Cells.Count - 1].Border.Right.Color = C.Black;
            }

            totalRow.Border = new BorderInfo(BorderSide.Box, 0.7f, C.Black);
            totalRow.BackgroundColor = backgroundColor;

            return totalRow;
        }

        /// <summary>
        /// Builds a one-cell row that spans all countCell columns and holds a bold 9-point heading;
        /// used for group and sub-group headings.
        /// </summary>
        Aspose.Pdf.Row GetRowCellToGrouping(int countCell, string str)
        {
            Aspose.Pdf.Row row = new Aspose.Pdf.Row();

            Aspose.Pdf.Cell cell = new Aspose.Pdf.Cell();
            cell.Border = new BorderInfo(BorderSide.Box, 0.7f, C.Black);
            // The span must equal the number of columns, otherwise the heading would not stretch
            // across the table.
            cell.ColSpan = countCell;

            TextFragment useLine = new TextFragment();
            useLine.Margin = new MarginInfo();
            useLine.Margin.Top = 3;
            useLine.Margin.Bottom = 3;
            useLine.TextState.FontSize = 9f;
            useLine.TextState.FontStyle = S.Bold;
            useLine.HorizontalAlignment = _horizontalAlignmentLeft;
            Aspose.Pdf.Text.Font font = FontRepository.FindFont("Tahoma");
            useLine.TextState.Font = font;
            useLine.Text = str;
            cell.Paragraphs.Add(useLine);
            row.Cells.Add(cell);

            return row;
        }

        /// <summary>
        /// Heading row for a group or sub-group; index 0 reads the first grouping level and index 1
        /// the second.
        /// </summary>
        Aspose.Pdf.Row WriteGroupingLine(int countCell, int count, string key, int index, string groupName, string indentation, bool Format = false)
        {
            string value = GetGroupingValue(key, index);
            // Without Format the heading is "{indentation}{groupName}: {value} - {NumberOfItems}:
            // {count}", for example "  Priority: High - <NumberOfItems caption>: 3"; with Format
            // the indentation and group name are left out and it starts at the value.
            string useValue = string.Format(!Format ? "{0}{1}: {2} - {3}: {4}" : "{2} - {3}: {4}", indentation, groupName, value, Strings.NumberOfItems, count.ToString());
            return GetRowCellToGrouping(countCell, useValue);
        }

        /// <summary>
        /// Writes the body of the table: for each sorted top-level group an optional heading, then
        /// each sub-group with an optional heading, its item rows and optional footer, then the
        /// group footer, and finally a grand-total footer. With no items nothing is added, so the
        /// table holds only the header row.
        /// </summary>
        public void SetItemRowsToTable(List<Item> items, List<ColumnItem> columns, Table table, List<FieldProperties> fieldsProperties, long templateID)
        {

            // Grouping is active only when the first grouping entry exists and is not one of the
            // two "NoGrouping" values.
            bool useGrouping = GroupingField != null && GroupingField.Count > 0 && GroupingField[0].Grouping != "NoGrouping" && GroupingField[0].Grouping != "ParentItem_NoGrouping";
            // Sub-grouping additionally needs a second grouping entry that is not "NoGrouping"; it
            // is never on without first-level grouping.
            bool useSubGrouping = useGrouping && GroupingField != null && GroupingField.Count > 1 && GroupingField[1].Grouping != "NoGrouping" && GroupingField[1].Grouping != "ParentItem_NoGrouping";
            List<string> sortedList;
            // GroupItems returns a two-level tree and the order of the top-level keys in
            // sortedList; SortItems then orders items by SortField and SortOrder.
            ExcelItemsGroup groups = GroupItems(items, out sortedList, templateID);
            groups = SortItems(groups, SortField, SortOrder);

            int countGrouping = useGrouping ? sortedList.Count : 0; // count number of grouping (use for result count)


            // Footers are written only when at least one field property asks for an aggregate.
            bool useFooterInGroup = fieldsProperties.Where(f => f.AggregateType != AggregateEnum.NoAggregate).ToList().Count > 0;

            if (items.Count > 0)
            {
                Log.ServerLog.Debug("CreatePDF - number of item: " + items.Count + ", number of groups: " + countGrouping);
                int countResult = 0;
                string groupName = GetGroupingName(0);
                string subGroupName = GetGroupingName(1);
                Log.ServerLog.Debug($"CreatePDF - groupName: {groupName}");


                // Aggregates are computed on the whole tree before any row is written, so the
                // footer rows below can read them.
                CalcAggregates(columns, ref groups);
                foreach (string groupKey in sortedList)
                {
                    ExcelItemsGroup group = groups.SubGrouping[groupKey];

                    if (useGrouping)
                    {
                        Log.ServerLog.Debug($"CreatePDF - writing group: {groupName}");
                        int countGroup = 0;

                        // The group heading count is the sum of its sub-groups' item counts, for
                        // example 2 + 3 gives 5.
                        foreach (string groupKeySubGroup in group.SubGrouping.Keys)
                        {
                            countGroup += group.SubGrouping[groupKeySubGroup].Items.Count();
                        }
                        table.Rows.Add(WriteGroupingLine(columns.Count, countGroup, groupKey, 0, groupName, "", GetGroupingFormat(0)));
                    }
                    // Items are always reached through the sub-groups, even with grouping off;
                    // only the heading and footer rows depend on the flags.
                    foreach (string groupKeySubGroup in group.SubGrouping.Keys)
                    {
                        ExcelItemsGroup subGroup = group.SubGrouping[groupKeySubGroup];
                        if (useSubGrouping)
                        {
                            Log.ServerLog.Debug($"CreatePDF - writing group: {subGroupName}");
                            table.Rows.Add(WriteGroupingLine(columns.Count, subGroup.Items.Count, groupKeySubGroup, 1, subGroupName, "  ", GetGroupingFormat(1)));
                        }

                        foreach (Item item in subGroup.Items)
                        {
                            Log.ServerLog.Debug($"CreatePDF - writing group item for doc: {item.DocID}");
                            table.Rows.Add(WriteLinePDF(columns, item));
                            ++countResult;
                        }
                        // Sub-group footers need sub-grouping, aggregates enabled and at least one
                        // computed aggregate for that sub-group.
                        if (useSubGrouping && useFooterInGroup && subGroup.Aggregates != null && subGroup.Aggregates.Count > 0)
                        {

                            table.Rows.Add(WriteFooterLine(subGroup.Aggregates, columns.Count, C.FromArgb(166, 166, 166), C.Black));
                            Log.ServerLog.Debug($"CreatePDF - writing footer for group: {subGroupName}");

                        }
                    }

                    // Group footers use a darker background than sub-group footers so the levels
                    // can be told apart.
                    if (useGrouping && useFooterInGroup && group.Aggregates != null && group.Aggregates.Count > 0)
                    {
                        Log.ServerLog.Debug($"CreatePDF - writing footer for group: {groupName}");
                        table.Rows.Add(WriteFooterLine(group.Aggregates, columns.Count, C.FromArgb(128, 128, 128), C.Black));
                    }
                }



                // The grand total is written whenever aggregates are enabled, with or without
                // grouping, in white on black.
                if (useFooterInGroup)
                {
                    Log.ServerLog.Debug($"CreatePDF - writing footer for all items");
                    table.Rows.Add(WriteFooterLine(groups.Aggregates, columns.Count, C.Black, C.White));
                }

                Log.ServerLog.Debug($"CreatePDF - finished writing group lines");
            }
        }


        /// <summary>
        /// Creates the table with a repeated header row, removes the DocID system column, fills
        /// headers and widths and then item rows, and adds the table to the page.
        /// </summary>
        public void AddTableItemsToPage(List<ColumnItem> columns, Page page, long templateID, List<Item> items, List<FieldProperties> fieldsProperties, long viewID)
        {
            Table table = new Table();
            table.DefaultCellBorder = new BorderInfo(BorderSide.Box, 0.1f, C.Gray);

            Aspose.Pdf.Row rowHeader = table.Rows.Add();
            rowHeader.VerticalAlignment = VerticalAlignment.Top;
            // With one repeating row the header row is drawn again at the top of each page the
            // table spans.
            table.RepeatingRowsCount = 1;

            // Removing from the caller's list changes it in place; when called through
            // CreateReportPDF, UpdateData has already removed this column, so nothing is found.
            ColumnItem columnDocID = columns.FirstOrDefault(c => c.Name == "DocID" && c.Type == ColumnEnum.Field);
            if (columnDocID != null)
            {
                columns.Remove(columnDocID);
            }

            // Headers must come first because the header row is the table's first row and
            // SetColumnsToTable also sets the column widths.
            SetColumnsToTable(columns, rowHeader, templateID, fieldsProperties, table, page, viewID);
            SetItemRowsToTable(items, columns, table, fieldsProperties, templateID);

            page.Paragraphs.Add(table);
        }
        /// <summary>
        /// Prepares column data before rendering: drops the DocID system column, registers each
        /// column in ColumnsDic by FieldID, reorders parent fields and builds FieldsPropertiesDic.
        /// Must run before AddTableItemsToPage, which reads those dictionaries.
        /// </summary>
        public void UpdateData(List<ColumnItem> columns, List<FieldProperties> fieldsProperties)
        {
            var docIDIndex = columns.FindIndex(i => i.Name == "DocID" && i.Type == ColumnEnum.Field);
            if (docIDIndex != -1)
            {
                columns.RemoveAt(docIDIndex);
            }
            // Keyed by FieldID, so a later column with the same FieldID replaces an earlier one.
            columns.ForEach(i =>
            {
                ColumnsDic[i.FieldID] = i;
            });
            FixParentFieldOrder(columns);
            CreateFieldsPropertiesDic(fieldsProperties);
        }

        /// <summary>
        /// Entry point: sets language and direction, builds the document and page, prepares
        /// columns, writes the table and returns the saved PDF in a new MemoryStream. The columns
        /// list is changed in place: reversed for right-to-left reports and with the DocID system
        /// column removed.
        /// </summary>
        public MemoryStream CreateReportPDF(List<ColumnItem> columns, string reportTitle, List<Item> items, List<FieldProperties> fieldsProperties, long viewID)
        {
            Log.ServerLog.Info("CreatePDF Columns:" + columns.ToJSONReadOnly(true));
            Log.ServerLog.Debug($"CreatePDF items:{items.ToJSONReadOnly(true)}");

            var lang = string.Empty;

            // The delegate's language wins when a delegate is set; otherwise the principal's
            // language is used.
            if (Delegate != null)
            {
                lang = Delegate.Lang;
                if (lang == "he-IL")
                {
                    IsRTL = true;
                }

                // Setting the UI culture makes resource lookups that pass no culture return text
                // in the report language. An unknown culture name throws before any PDF is built.
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Delegate.Lang);
            }
            else
            {

                lang = Principal.Lang;
                if (lang == "he-IL")
                {
                    IsRTL = true;
                }
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Principal.Lang);
            }
            // Right-to-left reports reverse the column order and swap the two alignment fields;
            // this must happen before the page is created because the header and footer read them.
            if (IsRTL)
            {
                columns.Reverse();
                _horizontalAlignmentRight = H.Left;
                _horizontalAlignmentLeft = H.Right;
            }
            else
            {
                _horizontalAlignmentRight = H.Right;
                _horizontalAlignmentLeft = H.Left;

            }
            Log.ServerLog.Debug("CreatePDF - created culture");
            Document doc = GetDefaultDoc();

            // Header and footer are built here, after direction and alignments are set.
            Page page = GetDefultePage(doc, reportTitle);
            long templateID = 0;
            // The template ID is taken from the first item only; with no items it stays 0 and
            // itemsCount is not updated.
            if (items != null && items.Count > 0)
            {
                templateID = items[0].Template.ID;
                itemsCount = items.Count;
            }
            Log.ServerLog.Debug($"CreatePDF - got templateID {templateID}");
            // Called after the columns are reversed, so ColumnsDic and the parent field ordering
            // see the final order.
            UpdateData(columns, fieldsProperties);

            AddTableItemsToPage(columns, page, templateID, items, fieldsProperties, viewID);
            // The whole document is saved into memory and the stream is returned to the caller.
            MemoryStream ms = new MemoryStream();
            doc.Save(ms);
            return ms;
        }
        #endregion

        /// <summary>
        /// Builds a right-to-left sample document with a table of three bold header cells labelled
        /// "1" to "3" and saves it to a local file path; the report path does not call it.
        /// </summary>
        public void TempPDF()
        {
            Document doc = new Document();

            Page page = doc.Pages.Add();
            doc.Direction = Direction.R2L;
            Table table = new Table();
            table.DefaultCellBorder = new BorderInfo(BorderSide.Box, 0.1f, C.Gray);
            Aspose.Pdf.Row headerRow = table.Rows.Add();

            List<string> colItems = new List<string>
            { "1","2","3"
            };

            Aspose.Pdf.Row rowHeader = new Aspose.Pdf.Row();

            for (int i = 0; i < colItems.Count; i++)
            {

                var cell = new Aspose.Pdf.Cell();
                cell.Alignment = H.Center;
                cell.BackgroundColor = Aspose.Pdf.Color.Parse("#e6e6e6");
                TextFragment textFragment = new TextFragment();
                Aspose.Pdf.Text.Font font = FontRepository.FindFont("Tahoma");
                textFragment.TextState.Font = font;
                textFragment.TextState.FontSize = 9f;
                textFragment.TextState.FontStyle = S.Bold;
                textFragment.Margin = new MarginInfo();
                textFragment.Margin.Top = 5;
                textFragment.Text = colItems[i];
                cell.Paragraphs.Add(textFragment);
                rowHeader.Cells.Add(cell);

                table.Rows.Add(rowHeader);
                page.Paragraphs.Add(table);
                doc.Save("C:/SelraNia/f.pdf");
            }

        }

        /// <summary>
        /// Parent custom yes/no field: the stored value picks a "YesNo" resource string in
        /// Strings.Culture, for example "1" looks up "YesNo1"; a missing parent, field or resource
        /// key gives an empty cell.
        /// </summary>
        void ParentBoolValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            var str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {

                if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    var field = item.ParentItems[0].Fields[column.FieldID.ToString()];
                    // Unlike the other writers, this lookup passes Strings.Culture explicitly
                    // instead of relying on the thread's UI culture.
                    str = Strings.ResourceManager.GetString($"YesNo{field.Value}", Strings.Culture);
                }
            }
            if (string.IsNullOrEmpty(str))
            {
                str = "";
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Parent custom date field, formatted with or without time according to the parent's
        /// template.
        /// </summary>
        void ParentDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    // The date-time setting is read from the parent's template, not the item's, so
                    // parent and item dates may be shown differently.
                    var useDatTime = DashboardModal.Modal.UseDateTime(item.ParentItems[0].Template.ID);
                    var value = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                    if (useDatTime)
                    {
                        str = GetDateTimeFormat(value);
                    }
                    else
                    {
                        str = GetDateFormat(value);
                    }
                }
            }
            if (string.IsNullOrEmpty(str))
            {
                str = "";
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Parent custom number field, shown as stored; no format symbol is added here, unlike
        /// GetFLOATValue.
        /// </summary>
        void ParentFloatValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    string value = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                    str = value;
                }
            }
            if (string.IsNullOrEmpty(str))
            {
                str = "";
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Parent document ID shown as a link to that document; an empty value gives a plain empty
        /// cell.
        /// </summary>
        void ParentDocIDValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var value = item.ParentItems[0].Fields[column.Name].Value;
                str = value;
            }
            if (!string.IsNullOrEmpty(str))
            {
                // With no BaseUrl the link goes to the client URL, otherwise to the dashboard URL;
                // both carry the current DelegateID.
                var href = string.IsNullOrWhiteSpace(BaseUrl) ? GetClientURL(str, DelegateID.ToString()) : GetDashboardURL(str, DelegateID.ToString());
                CreateCellHyperlinkPDF(row, str, href);
            }
            else
            {
                CreateCellPDF(row, str);
            }
        }
        /// <summary>
        /// Parent priority: the stored number is cast to PriorityEnum and its name is looked up in
        /// the priority resources.
        /// </summary>
        void ParentPriorityValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var value = item.ParentItems[0].Fields[column.Name].Value;
                // A value that is not an integer leaves the cell empty; an integer with no enum
                // member gives a name with no resource, which also ends up empty.
                if (int.TryParse(value, out int number))
                {
                    str = SelraNia.Shared.Resources.Enums.PriorityEnum.ResourceManager.GetString(((PriorityEnum)number).ToString());
                }
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Parent status, resolved like ParentPriorityValue but through StatusEnum and the status
        /// resources.
        /// </summary>
        void ParentStatusValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var value = item.ParentItems[0].Fields[column.Name].Value;
                if (int.TryParse(value, out int number))
                {
                    str = SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(((StatusEnum)number).ToString());
                }
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Parent document type: "1" shows the Task caption and any other present value, including
        /// an empty one, shows Meeting.
        /// </summary>
        void ParentDocTypeValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var value = item.ParentItems[0].Fields[column.Name].Value;
                str = value == "1" ? Strings.Task : Strings.Meeting;
            }
            CreateCellPDF(row, str);
        }

        /// <summary>
        /// Parent template name; only the literal names "Task" and "Meeting" are replaced by their
        /// translated captions, other names are shown as stored.
        /// </summary>
        void ParentTemplateNameValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var value = item.ParentItems[0].Fields[column.Name].Value;
                if (value == "Task")
                {
                    value = Strings.Task;
                }
                else if (value == "Meeting")
                {
                    value = Strings.Meeting;
                }
                str = value;
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Shared writer for all parent system dates (created, start, due, completion and others),
        /// formatted per the parent template's date-time setting.
        /// </summary>
        void ParentSystemDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
             item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var useDatTime = DashboardModal.Modal.UseDateTime(item.ParentItems[0].Template.ID);
                var value = item.ParentItems[0].Fields[column.Name].Value;
                if (useDatTime)
                {
                    str = GetDateTimeFormat(value);
                }
                else
                {
                    str = GetDateFormat(value);
                }
            }
            if (string.IsNullOrEmpty(str))
            {
                str = "";
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Parent "appears in" value: a "|"-separated list of "id=name" pairs of which only the
        /// first well-formed pair is shown, linked to that id.
        /// </summary>
        void ParentAppearsInValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
             item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var value = item.ParentItems[0].Fields[column.Name].Value;
                str = value;

            }
            if (!string.IsNullOrWhiteSpace(str))
            {
                // Example: "12=Plan|15=Budget" splits into "12=Plan" and "15=Budget"; the first
                // has two parts, so the cell shows "Plan" linked to document 12 and the loop
                // stops. If no pair has exactly two parts, the text and link end up empty.
                var parents = str.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                str = "";
                var href = string.Empty;
                foreach (string father in parents)
                {
                    var parent = father.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (parent.Length == 2)
                    {
                        str = parent[1];
                        href = string.IsNullOrWhiteSpace(BaseUrl) ? GetClientURL(parent[0], DelegateID.ToString()) : GetDashboardURL(parent[0], DelegateID.ToString());
                        break;
                    }
                }
                CreateCellHyperlinkPDF(row, str, href);
            }
            else
            {
                CreateCellPDF(row, str);
            }

        }

        /// <summary>
        /// Parent activity log: the parent's "Activities" JSON is parsed, comments are filtered out
        /// and the rest is formatted with the Design.LimitUpdates limit.
        /// </summary>
        void ParentActivitiesValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string ActivitiesStr = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                item.ParentItems[0].Fields.ContainsKey("Activities"))
            {
                try
                {
                    var value = item.ParentItems[0].Fields["Activities"].Value;
                    // Curly closing quotes are turned back into straight double quotes before
                    // parsing the text as JSON.
                    List<Activity> activities = value.Replace("”", "\"").ToObject<List<Activity>>();

                    if (activities != null && activities.Count > 0)
                    {
                        List<Activity> upadateActivities = activities.FindAll(i => i.ActivityType != ActivityTypeEnum.Comment);
                        ActivitiesStr = GetActivitiesText(upadateActivities, Design.LimitUpdates, column);
                    }
                    // The formatted text is cut to MAX_CHAR_LENGTH characters.
                    if (ActivitiesStr != null && ActivitiesStr.Length > MAX_CHAR_LENGTH)
                    {
                        ActivitiesStr = ActivitiesStr.Substring(0, MAX_CHAR_LENGTH);
                    }
                }
                catch (Exception e)
                {

                    // A parse or format failure is logged with the DocID and column name, and the
                    // cell is written with whatever text was built before the failure, usually
                    // empty.
                    Log.ServerLog.Error("Error in formater cell:, DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + ActivitiesStr, e);

                }
            }
            CreateCellPDF(row, ActivitiesStr);
        }
        /// <summary>
        /// Parent description; FixHtml and the MAX_CHAR_LENGTH cut are applied only when the text
        /// is longer than the limit, shorter text is shown as stored.
        /// </summary>
        void ParentDescriptionValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
             item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var value = item.ParentItems[0].Fields[column.Name].Value;
                str = value;

            }
            if (str != null && str.Length > MAX_CHAR_LENGTH)
            {
                str = FixHtml(str).Substring(0, Math.Min(FixHtml(str).Length, MAX_CHAR_LENGTH));
            }

            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Parent comments: the same "Activities" JSON as ParentActivitiesValue, but keeping only
        /// Comment activities and limited by Design.LimitComments.
        /// </summary>
        void ParentCommentsValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string ActivitiesStr = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                item.ParentItems[0].Fields.ContainsKey("Activities"))
            {
                try
                {
                    ParentFieldValue fieldValue = item.ParentItems[0].Fields["Activities"];
                    List<Activity> activities = fieldValue.Value.Replace("”", "\"").ToObject<List<Activity>>();
                    if (activities != null && activities.Count > 0)
                    {
                        List<Activity> upadateActivities = activities.FindAll(i => i.ActivityType == ActivityTypeEnum.Comment);
                        ActivitiesStr = GetActivitiesText(upadateActivities, Design.LimitComments, column);
                    }
                    if (ActivitiesStr != null && ActivitiesStr.Length > MAX_CHAR_LENGTH)
                    {
                        ActivitiesStr = ActivitiesStr.Substring(0, MAX_CHAR_LENGTH);
                    }
                }
                catch (Exception e)
                {

                    Log.ServerLog.Error("Error in formater cell:, DocID: " + item.DocID + ", ColumnName: " + column.Name + " Text:" + ActivitiesStr, e);

                }
            }
            CreateCellPDF(row, ActivitiesStr);
        }
        /// <summary>
        /// Parent actual work duration: a stored number is shown as is when the parent template
        /// uses date and time, otherwise divided by 24 and rounded to two decimals.
        /// </summary>
        void ParentActualWorkDurationValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var useDatTime = DashboardModal.Modal.UseDateTime(item.ParentItems[0].Template.ID);

                var value = item.ParentItems[0].Fields[column.Name].Value;
                if (!string.IsNullOrEmpty(value) && float.TryParse(value, out float durationValue))
                {
                    str = durationValue.ToString();
                    if (!useDatTime)
                    {
                        // Example: a stored "36" becomes 1.5 when the parent template does not use
                        // time; a value that does not parse as float leaves the cell empty.
                        str = (Math.Round(durationValue / 24f, 2)).ToString();
                    }
                }
            }

            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Parent per-user work durations reshaped into lines: "A: 3, B: 5" becomes
        /// "A:\n3\n\nB:\n5". These are bare "\n" breaks, which GetDefulteCellTextPDF does not split
        /// on.
        /// </summary>
        void ParentUserActualWorkDurationValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var value = item.ParentItems[0].Fields[column.Name].Value;
                if (!string.IsNullOrEmpty(value))
                {
                    str = value.Replace(": ", ":\n").Replace(", ", "\n\n");
                }
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Parent performers: the value is a ","-separated list of "name|inner" entries, read
        /// together with the parent's "TOIds" field to choose the layout.
        /// </summary>
        void ParentPerformingDelegateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            var str = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null &&
                item.ParentItems[0].Fields.ContainsKey(column.Name))
            {
                var value = item.ParentItems[0].Fields[column.Name].Value;
                string s = "";
                if (!string.IsNullOrEmpty(value))
                {
                    // With several TOIds, "A|B,C|C" gives "A: B" and "C" on separate lines, since
                    // the inner part is added only when it differs. With a single TOIds entry each
                    // entry overwrites the text, so only the last entry's inner part remains.
                    var idNameItemWithStatuss = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    foreach (string idName in idNameItemWithStatuss)
                    {
                        List<string> idNameItemWithStatus = idName.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        if (idNameItemWithStatus.Count > 1)
                        {
                            // The "TOIds" field is read by indexer, so the parent must carry it
                            // whenever performing-delegate entries are present.
                            if (item.ParentItems[0].Fields["TOIds"].Value.Split(new string[] { "," }, StringSplitOptions.None).ToList().Count == 1)
                            {
                                str = idNameItemWithStatus[1];
                            }
                            else
                            {
                                str = str + s + idNameItemWithStatus[0] + (idNameItemWithStatus[0] != idNameItemWithStatus[1] ? ": " + idNameItemWithStatus[1] : "");
                                s = "\n";
                            }
                        }
                    }
                }
            }

            CreateCellPDF(row, str);
        }


        /// <summary>
        /// Document ID cell linked to the document; with no BaseUrl the client URL is built,
        /// otherwise the dashboard URL.
        /// </summary>
        public void GetIdValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = item.DocID.ToString();

            var href = string.IsNullOrWhiteSpace(BaseUrl) ? GetClientURL(item.DocID.ToString(), DelegateID.ToString(), true) : GetDashboardURL(item.DocID.ToString(), DelegateID.ToString());

            CreateCellHyperlinkPDF(row, str, href);
        }
        /// <summary>
        /// Creator name, or an empty cell when the item has no CreatedByDelegate.
        /// </summary>
        public void GetCreatedByValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = item.CreatedByDelegate?.Name ?? "";
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Sender name; item.From must be set because it is dereferenced without a null check.
        /// </summary>
        public void GetFromValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = item.From.Name ?? "";
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Recipient names joined with ", "; a null TO list gives an empty cell and an empty list
        /// gives an empty string.
        /// </summary>
        public void GetToValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.TO != null)
            {
                str = string.Join(", ", item.TO.Select(x => x.Name));
            }
            CreateCellPDF(row, str);
        }
        public void GetCCValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.CC != null)
            {
                str = string.Join(", ", item.CC.Select(x => x.Name));
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// The numeric priority is cast to PriorityEnum and its name is looked up in the priority
        /// resources for the current UI culture.
        /// </summary>
        public void GetPriorityValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string priority = ((PriorityEnum)item.Priority).ToString();
            string str = SelraNia.Shared.Resources.Enums.PriorityEnum.ResourceManager.GetString(priority);
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// One block per user: "Name:\r\nStatus", with blocks separated by "\r\n\r\n".
        /// GetDefulteCellTextPDF keeps the blank line, so each user shows as name, status and an
        /// empty line.
        /// </summary>
        public void GetUsersStatusValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            string s = "";
            if (item.UsersStatus != null && item.UsersStatus.Count > 0)
            {
                foreach (UserStatus userStatus in item.UsersStatus)
                {
                    string status = ((StatusEnum)userStatus.Status).ToString();
                    var useLine = SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(status);
                    str = str + s + userStatus.Name + ":\r\n" + useLine;
                    s = "\r\n\r\n";
                }
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// DocType 1 shows the Task caption and any other value shows Meeting.
        /// </summary>
        public void GetDocTypeValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = item.DocType == 1 ? Strings.Task : Strings.Meeting;

            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Item status and overall status both map their number through StatusEnum to a localised
        /// name.
        /// </summary>
        public void GetItemStatusValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string itemStatus = ((StatusEnum)item.ItemStatus).ToString();
            string str = SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(itemStatus);

            CreateCellPDF(row, str);
        }
        public void GetStatusValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string status = ((StatusEnum)item.Status).ToString();
            string str = SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(status);

            CreateCellPDF(row, str);
        }
        public void GetSubjectValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = item.Subject;
            str = str ?? "";

            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Description: FixHtml first, then cut to MAX_CHAR_LENGTH characters, then FixRtlText with
        /// the Description caption.
        /// </summary>
        public void GetDescriptionValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {

            string str = FixHtml(item.Description) ?? "";
            if (str != null && str.Length > MAX_CHAR_LENGTH)
            {
                str = str.Substring(0, MAX_CHAR_LENGTH);
            }
            str = FixRtlText(str, Strings.Description);
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Number of attachments, or "0" when the attachment list is null.
        /// </summary>
        public void GetAttachCountValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = item.Attachments != null ? item.Attachments.Count.ToString() : "0";

            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Items without a real template (ID 0 or less) show Meeting when DocType is 2 and Task
        /// otherwise; items with a template show its name.
        /// </summary>
        public void GetTemplateNameValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = item.Template.ID <= 0 ? item.DocType == 2 ? Strings.Meeting : Strings.Task : item.Template.Name;


            // Straight double quotes are replaced with curly closing quotes in the shown name.
            string str2 = (str.Replace("\"", "”") ?? "");

            CreateCellPDF(row, str2);
        }
        /// <summary>
        /// Folder name via the base folder cache, loaded on first use when foldersList is still
        /// null; an unknown folder ID gives an empty cell. item.Folder must be set.
        /// </summary>
        public void GetFolderValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            if (foldersList == null)
            {
                GetFolders();
            }
            string str = "";
            if (foldersDic.ContainsKey(item.Folder.ID))
            {
                str = foldersDic[item.Folder.ID].Name;
            }

            CreateCellPDF(row, str);
        }
        /// <summary>
        /// The system date writers below all follow this pattern: an empty cell for a missing date,
        /// otherwise the date formatted with dateTimeFormat or dateFormat according to the item
        /// template's date-time setting.
        /// </summary>
        public void GetCreatedOnValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = string.Empty;
            if (item.CreatedOn != null)
            {
                bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;
                str = item.CreatedOn.Value.ToString(dateTimeStr);
            }
            CreateCellPDF(row, str);
        }
        public void GetStartDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = string.Empty;
            if (item.StartDate != null)
            {
                bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;
                str = item.StartDate.Value.ToString(dateTimeStr);
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Due date, drawn in red when it falls before today and the item is still open.
        /// </summary>
        public void GetDueDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = string.Empty;
            C color = C.Black;
            if (item.DueDate != null)
            {
                bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;

                DateTime? Date = item.DueDate.Value;
                str = Date.Value.ToString(dateTimeStr);
                // The comparison is against today's midnight, so a date due yesterday at 23:00 is
                // red while one due today at 08:00 is not.
                if (Date.Value.CompareTo(DateTime.Today) < 0 && item.IsOpen())
                {
                    color = C.Red;
                }
            }
            CreateCellPDF(row, str, color);
        }
        public void GetEndDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = string.Empty;
            if (item.EndDate != null)
            {
                bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;
                str = item.EndDate.Value.ToString(dateTimeStr);
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Meeting date is the item's StartDate; it is formatted the same way as GetStartDateValue.
        /// </summary>
        public void GetMeetingDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = string.Empty;
            if (item.StartDate != null)
            {
                bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;
                str = item.StartDate.Value.ToString(dateTimeStr);
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Original due date, coloured red under the same overdue and open rule as GetDueDateValue.
        /// </summary>
        public void GetOriginalDueDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = string.Empty;
            C color = C.Black;
            if (item.OriginalDueDate != null)
            {
                bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;

                DateTime? Date = item.OriginalDueDate.Value;
                str = Date.Value.ToString(dateTimeStr);
                if (Date.Value.CompareTo(DateTime.Today) < 0 && item.IsOpen())
                {
                    color = C.Red;
                }
            }
            CreateCellPDF(row, str, color);
        }
        public void GetModifiedOnValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = string.Empty;
            if (item.ModifiedOn != null)
            {
                bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;
                str = item.ModifiedOn.Value.ToString(dateTimeStr);
            }
            CreateCellPDF(row, str);
        }
        public void GetStatusDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = string.Empty;
            if (item.StatusDate != null)
            {
                bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;
                str = item.StatusDate.Value.ToString(dateTimeStr);
            }
            CreateCellPDF(row, str);
        }
        public void GetPublishedDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = string.Empty;
            if (item.PublishedDate != null)
            {
                bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;
                str = item.PublishedDate.Value.ToString(dateTimeStr);
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Completion date is the ModifiedOn date, shown only when Status equals 8; otherwise str
        /// stays null and the cell is written empty.
        /// </summary>
        public void GetCompletionDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = null;
            if (item.ModifiedOn != null && item.Status == 8)
            {
                str = string.Empty;
                if (item.ModifiedOn != null)
                {
                    bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                    string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;
                    str = item.ModifiedOn.Value.ToString(dateTimeStr);
                }
            }
            CreateCellPDF(row, str);
        }
        public void GetScheduledToValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = string.Empty;
            if (item.ScheduledTo != null)
            {
                bool useDatTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(item.Template.ID);
                string dateTimeStr = useDatTime ? dateTimeFormat : dateFormat;
                str = item.ScheduledTo.Value.ToString(dateTimeStr);
            }
            CreateCellPDF(row, str);
        }

        /// <summary>
        /// Subjects of the item's sub-items, one per line.
        /// </summary>
        public void GetSubItemsValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            string s = "";
            if (item.SubItems != null && item.SubItems.Count > 0)
            {
                foreach (Item item2 in item.SubItems)
                {
                    str = str + s + item2.Subject;
                    s = "\r\n";
                }
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Update log without comments, limited by Design.LimitUpdates and cut to MAX_CHAR_LENGTH
        /// characters.
        /// </summary>
        public void GetActivitiesValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.Activities != null && item.Activities.Count > 0)
            {
                List<Activity> upadateActivities = item.Activities.FindAll(i => i.ActivityType != ActivityTypeEnum.Comment);
                str = GetActivitiesText(upadateActivities, Design.LimitUpdates, column);
            }
            if (str != null && str.Length > MAX_CHAR_LENGTH)
            {
                str = str.Substring(0, MAX_CHAR_LENGTH);
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Comments and status updates together, limited by Design.LimitComments and cut to
        /// MAX_CHAR_LENGTH characters.
        /// </summary>
        public void GetUserActivitiesValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.Activities != null && item.Activities.Count > 0)
            {
                List<Activity> userCommentsAction = item.Activities.FindAll(i => i.ActivityType == ActivityTypeEnum.Comment || i.ActivityType == ActivityTypeEnum.UpdateStatus);
                str = GetActivitiesText(userCommentsAction, Design.LimitComments, column);
            }
            if (str != null)
            {
                if (str.Length > MAX_CHAR_LENGTH)
                {
                    str = str.Substring(0, MAX_CHAR_LENGTH);
                }
                // Each colon is wrapped in U+200F marks; GetDefulteCellTextPDF later turns these
                // marks into spaces, so in the cell "Name:text" shows as "Name : text".
                str = str.Replace(":", '\u200F' + ":" + '\u200F');
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Actual work duration shown as stored when the template uses date and time, otherwise
        /// divided by 24 and rounded to two decimals, for example 36 becomes 1.5.
        /// </summary>
        public void GetActualWorkDurationValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            var str = "";
            // double.MinValue marks "no value", so an item without a duration gets an empty cell
            // instead of "0".
            var enStr = double.MinValue;
            if (item.ActualWorkDuration.HasValue)
            {
                enStr = item.ActualWorkDuration.Value;
                var useDatTime = DashboardModal.Modal.UseDateTime(item.Template.ID);
                if (!useDatTime)
                {
                    enStr = (Math.Round(item.ActualWorkDuration.Value / 24f, 2));
                }
            }
            if (enStr != double.MinValue)
            {
                str = enStr.ToString();
            }

            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Per-user work durations reshaped into lines the same way as
        /// ParentUserActualWorkDurationValue.
        /// </summary>
        public void GetUserActualWorkDurationValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            string str = "";
            if (item.UserActualWorkDuration != null)
            {
                str = item.UserActualWorkDuration.Replace(": ", ":\n").Replace(", ", "\n\n");
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Performers: with exactly one recipient each entry overwrites the text, so only the last
        /// entry's inner name shows; otherwise entries become "Name" or "Name: Inner" joined with
        /// ", ", the inner name added only when its ID differs. Entries without an inner value, or
        /// items without TO, are skipped.
        /// </summary>
        public void GetPerformingDelegateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            var str = "";
            string s = "";
            if (item.PerformingDelegate != null && item.PerformingDelegate.Count > 0)
            {
                foreach (IDNameItemNested IDNameItemNested in item.PerformingDelegate)
                {
                    if (IDNameItemNested.Inner != null && item.TO != null)
                    {
                        if (item.TO.Count == 1)
                        {
                            str = IDNameItemNested.Inner.Name;
                        }
                        else
                        {
                            str = str + s + IDNameItemNested.Name + (IDNameItemNested.ID != IDNameItemNested.Inner.ID ? ": " + IDNameItemNested.Inner.Name : "");
                            s = ", ";
                        }
                    }
                }
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Writes an empty cell so the column keeps its place in the row.
        /// </summary>
        public void GetCommentValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {

            CreateCellPDF(row, "");
        }
        public void GetUpdateStatusValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            CreateCellPDF(row, "");
        }
        /// <summary>
        /// Same "id=name" parsing as ParentAppearsInValue: only the first well-formed pair is
        /// shown, linked to its id. Unlike the parent version, the cell is always a hyperlink cell,
        /// empty when nothing matched.
        /// </summary>
        public void GetAppearsInValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            String str = item.AppearsIn;
            var href = string.Empty;

            if (!string.IsNullOrWhiteSpace(str))
            {

                var parents = str.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                str = "";
                string s = "";
                foreach (string father in parents)
                {
                    var parent = father.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (parent.Length == 2)
                    {
                        str = str + s + parent[1];
                        s = ", ";
                        href = string.IsNullOrWhiteSpace(BaseUrl) ? GetClientURL(parent[0], DelegateID.ToString()) : GetDashboardURL(parent[0], DelegateID.ToString());
                        break;
                    }
                }
            }


            CreateCellHyperlinkPDF(row, str, href);
        }

        /// <summary>
        /// Days late for items whose Status is neither 8 nor 19 and which have a due date; zero or
        /// negative counts give an empty cell.
        /// </summary>
        public void LateTimeFormatter(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            String str = "";
            if (item.Status != 8 && item.Status != 19 && item.DueDate.HasValue)
            {

                DateTime? time = item.DueDate.Value;
                // Days are counted from the due date to today's UTC date and rounded to the
                // nearest whole number: a due date exactly three days back gives "3".
                int days = Convert.ToInt32((DateTime.UtcNow.Date - time.Value).TotalDays);
                str = days > 0 ? days.ToString() : "";
            }
            CreateCellPDF(row, str);
        }
        /// <summary>
        /// Custom yes/no field: "1" shows Yes and any other non-empty value shows No; an empty
        /// value falls back to the template default for this field, and stays empty when there is
        /// none.
        /// </summary>
        private void GetBoolValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            var str2 = string.Empty;


            long columnFieldID = column.FieldID;
            string text4 = item.GetCustomFieldValue(columnFieldID, DelegateID, htmlFormat: false);
            if (!string.IsNullOrEmpty(text4))
            {
                text4 = ((text4 == "1") ? SelraNia.Shared.Resources.Captions.Yes : SelraNia.Shared.Resources.Captions.No);
            }
            else
            {
                // Template defaults for custom fields are stored with FieldID -1 and the custom
                // field in CustomFieldID.
                FieldDefaults fdef = base.TemplatesFields.FieldDefaults.Find((FieldDefaults i) => i.TemplateID == item.Template.ID && i.FieldID == -1 && i.CustomFieldID == column.FieldID);
                if (fdef != null)
                {
                    text4 = ((fdef.Value == "1") ? SelraNia.Shared.Resources.Captions.Yes : SelraNia.Shared.Resources.Captions.No);
                }
            }
            CreateCellPDF(row, text4);

            //Create Reply Cells
            if (ResponseFieldsDic.ContainsKey(column.FieldID))
            {
                str2 = string.Empty;
                string separator = "";
                // When the field collects replies, a second cell follows the main one with one
                // "Name:\r\nYes/No" block per reply, separated by blank lines.
                var valueList = GetValuesByFieldID(item, column.FieldID);
                foreach (FieldValue fieldvalue in valueList)
                {
                    str2 = str2 + separator + fieldvalue.PrincipalName + ":\r\n" + (fieldvalue.Value == "1" ? SelraNia.Shared.Resources.Captions.Yes : SelraNia.Shared.Resources.Captions.No);
                    separator = "\r\n\r\n";
                }
                CreateCellPDF(row, str2);
            }
        }
        /// <summary>
        /// Custom date field formatted with or without time per the item's template; replies, when
        /// the field collects them, go into a second cell formatted the same way, one
        /// "Name:\r\ndate" block each.
        /// </summary>
        private void GetDateValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            long columnFieldID = column.FieldID;
            string text4 = item.GetCustomFieldValue(columnFieldID, DelegateID, htmlFormat: false);
            string str2 = string.Empty;
            var enDate = DateTime.MinValue;
            var useDatTime = DashboardModal.Modal.UseDateTime(item.Template.ID);
            if (!string.IsNullOrEmpty(text4))
            {
                if (useDatTime)
                {
                    text4 = GetDateTimeFormat(text4);
                }
                else
                {
                    text4 = GetDateFormat(text4);
                }
            }
            CreateCellPDF(row, text4);
            // Runs after the main cell, so the reply cell is always the next cell of the row.
            if (ResponseFieldsDic.ContainsKey(column.FieldID))
            {

                string separator = "";
                var valueList = GetValuesByFieldID(item, column.FieldID);
                foreach (FieldValue fieldvalue in valueList)
                {

                    str2 = str2 + separator + fieldvalue.PrincipalName + ":\r\n" + (useDatTime ? GetDateTimeFormat(fieldvalue.Value) : GetDateFormat(fieldvalue.Value));
                    separator = "\r\n\r\n";
                }
                CreateCellPDF(row, str2);
            }
        }

        /// <summary>
        /// Custom number field. The format symbol is applied to the main value only when the field
        /// has no replies; with replies the main value is shown as stored and the symbol is applied
        /// to the reply cell instead.
        /// </summary>
        private void GetFLOATValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            var str2 = string.Empty;

            long columnFieldID = column.FieldID;
            string text4 = item.GetCustomFieldValue(columnFieldID, DelegateID, htmlFormat: false);
            Field field = FieldCache.GetField(column.FieldID);

            // FieldCache may not know the field, in which case no format symbol is added.
            if (field != null && !string.IsNullOrEmpty(field.Format) && !ResponseFieldsDic.ContainsKey(column.FieldID))
            {
                text4 = GetFormatFloatValue(text4, field.Format);
            }
            CreateCellPDF(row, text4);

            //Create Reply Cells
            if (ResponseFieldsDic.ContainsKey(column.FieldID))
            {
                str2 = GetTextByFieldID(item, column.FieldID);
                if (field != null && !string.IsNullOrEmpty(field.Format))
                {
                    str2 = GetFormatFloatValue(str2, field.Format);
                }
                CreateCellPDF(row, str2);
            }
        }
        /// <summary>
        /// Adds the field's format symbol: "12.5" becomes "12.5 %" for "%", "12.5 $" for "$" and "₪
        /// 12.5" for "₪"; any other format returns the value unchanged.
        /// </summary>
        private string GetFormatFloatValue(string value, string format)
        {
            if (format == "%")
            {
                value = value + " %";
            }
            else if (format == "$")
            {
                value = value + " $";
            }
            else if (format == "₪")
            {
                value = "₪ " + value;
            }
            return value;
        }
        /// <summary>
        /// Custom lookup field: the template's label entry for the field and the report language
        /// are passed to GetCustomFieldValue; replies, when collected, go into a second cell.
        /// </summary>
        private void GetLOOKUPValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            var str2 = string.Empty;
            long key = column.FieldID;
            var tempFieldLabel = TemplatesFields.FieldsLabels.Find((ABFieldsLabel fl) => fl.TemplateID == item.Template.ID && fl.FieldID == key);
            string lang = ((Delegate != null) ? Delegate.Lang : Principal.Lang);
            string text4 = item.GetCustomFieldValue(key, DelegateID, htmlFormat: false, tempFieldLabel, lang);
            CreateCellPDF(row, text4);

            //Create Reply Cells
            if (ResponseFieldsDic.ContainsKey(column.FieldID))
            {
                str2 = GetTextByFieldID(item, column.FieldID);
                CreateCellPDF(row, str2);
            }
        }
        /// <summary>
        /// Custom text field, also used for MLTEXT and AUTOINC. Text is cut, cleaned and adjusted
        /// per field kind, then written as a plain cell or, for public-view fields, a link cell,
        /// followed by a reply cell when the field collects replies.
        /// </summary>
        private void GetTEXTValue(Item item, ColumnItem column, Aspose.Pdf.Row row)
        {
            long key = column.FieldID;
            var tempFieldLabel = TemplatesFields.FieldsLabels.Find((ABFieldsLabel fl) => fl.TemplateID == item.Template.ID && fl.FieldID == key);
            string lang = ((Delegate != null) ? Delegate.Lang : Principal.Lang);

            string str = item.GetCustomFieldValue(key, DelegateID, htmlFormat: false, tempFieldLabel, lang);

            if (str != null)
            {
                // The cut is measured after FixHtml, so the MAX_CHAR_LENGTH limit applies to the
                // cleaned text.
                if (str.Length > MAX_CHAR_LENGTH)
                {
                    str = FixHtml(str).Substring(0, Math.Min(FixHtml(str).Length, MAX_CHAR_LENGTH));
                }
                str = FixUsersNames(str);
                str = FixHtml(str);
            }
            else
            {
                str = "";
            }
            Field field = FieldCache.GetField(column.FieldID);
            string enUrl = "";

            // Without a FieldCache entry the text is written without the per-kind adjustments
            // below.
            if (field != null)
            {
                if (field.DataType == GA.MLTEXT)
                {
                    // Multi-line text values are stored comma-separated and shown with ", "
                    // between entries.
                    str = string.Join(", ", str.Split(','));
                }
                if (field.DataType == GA.TEXT)
                {
                    str = FixRtlText(str, Strings.Value);
                    // Public-view fields store ","-separated "text||id" pairs read from the
                    // unlabelled value; the shown text lists each first part on its own line.
                    if (field.Extra.StartsWith("publicView: "))
                    {
                        string textValues = "";
                        string s = "";
                        var value = item.GetCustomFieldValue(key, DelegateID, htmlFormat: false);
                        if (value != null)
                        {
                            string[] values = value.Split(',');
                            foreach (var val in values)
                            {
                                // Example: "Alpha||55,Beta||60" shows "Alpha" and "Beta" on two
                                // lines; each pair overwrites enUrl, so the link is built from the
                                // last pair's id, 60.
                                var splitVal = val.Split(new string[] { "||" }, StringSplitOptions.None);
                                if (splitVal.Length >= 2)
                                {

                                    var textVal = splitVal[1];
                                    var htmlVal = splitVal[0];
                                    textValues = textValues + s + splitVal[0];
                                    s = "\n";
                                    enUrl = string.IsNullOrWhiteSpace(BaseUrl) ? GetClientURL(splitVal[1], DelegateID.ToString()) : GetDashboardURL(splitVal[1], DelegateID.ToString());
                                }
                            }
                        }
                        if (textValues != "")
                        {
                            str = textValues;
                        }
                    }
                    else if (field.Extra.StartsWith("ABSeperator_") && TemplatesFields != null && TemplatesFields.FieldDefaults != null)
                    {
                        // Separator fields show the template's default value for this field
                        // instead of the stored value.
                        var defValue = TemplatesFields.FieldDefaults.FirstOrDefault(f => f.CustomFieldID == column.FieldID && f.TemplateID == item.Template.ID);
                        if (defValue != null && defValue.Value != null)
                        {
                            str = FixHtml(defValue.Value).ToString();
                        }

                    }

                }
            }

            // A link cell is used only when a public-view pair produced a URL.
            if (string.IsNullOrEmpty(enUrl))
            {
                CreateCellPDF(row, str);
            }
            else
            {
                CreateCellHyperlinkPDF(row, str, enUrl);
            }


            //Create Reply Cells
            var str2 = "";
            // The reply cell holds the text GetTextByFieldID builds from all replies to this
            // field.
            if (ResponseFieldsDic.ContainsKey(column.FieldID))
            {
                str2 = GetTextByFieldID(item, column.FieldID);
                CreateCellPDF(row, str2);
            }
        }

    }
}
