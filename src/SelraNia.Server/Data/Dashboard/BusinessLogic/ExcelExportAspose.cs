/*
 * Builds an Excel workbook with Aspose.Cells from a header row plus data rows of strings, and
 * returns it as a memory stream or saves it to disk. CreateExcel lays out an optional base64 logo
 * above the grid. It styles the first item row as the column header and sizes the columns from it.
 * Each later cell goes through a formatter looked up by column id in GetFormatDic; these
 * formatters colour fonts or add hyperlinks built from BaseUrl and DelegateID. Rows can also be
 * compared on two columns and either shaded red or dropped.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Extensions;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;
using Aspose.Cells;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    public class ExcelExportAspose
    {
        /// <summary>
        /// Callback signature for per-column formatters. At the call site, row receives the column
        /// index and line receives the item row index.
        /// </summary>
        private delegate void GetFormat(Worksheet sheet, Cell cell, List<string> item, int row, int line, List<GridColumn> columns);

        /// <summary>
        /// Maps a GridColumn id to its formatter. Only cells of non-header rows whose column id
        /// matches a key are passed to a formatter.
        /// </summary>
        private Dictionary<string, GetFormat> GetFormatDic;
        /// <summary>
        /// Cell text longer than this is cut to its first 32000 characters before it is written.
        /// </summary>
        private readonly int MAX_CHAR_LENGTH = 32000;
        /// <summary>
        /// Upper bound on hyperlinks per sheet; once it is reached, the formatters write plain text
        /// with no link.
        /// </summary>
        private readonly int MAX_HYPERLINKS_LENGTH = 65530;

        private string BaseUrl = "";
        private long DelegateID = -1;
        public ExcelExportAspose(long delegateID)
        {
            var filesModal = FilesModal.Modal;  //for singleton creation

            if (GetFormatDic == null)
            {
                GetFormatDic = new Dictionary<string, GetFormat>()
                {
                    { "Subject", GetFormatSubject },
                    { "DueDate", GetFormatDueDate },
                    { "AppearsIn", GetFormatAppearsIn },
                    { "CloseItems", GetFormatCloseItems },
                    { "LateItems", GetFormatLateItems },
                    { "OnTimeItems", GetFormatOnTimeItems }
                };
            }
            // Base address used in every hyperlink produced by GetFormatSubject and
            // GetFormatAppearsIn.
            BaseUrl = DashboardModal.Modal.Url;
            DelegateID = delegateID;
        }

        /// <summary>
        /// items[0] is treated as the header row. Only the Xlsx format writes anything. When
        /// pathToSave is set, the workbook goes to disk and the returned stream stays empty. Any
        /// other format also returns an empty stream.
        /// </summary>
        public System.IO.MemoryStream CreateExcel(PrincipalItem principal, List<GridColumn> columns, List<List<string>> items, string imageBase64, string title = "", ExportFormat format = ExportFormat.Xlsx, List<int> redIndexes = null, bool showHeaderAndFooter = true, List<int> redColumns = null, bool onlyOriginal = false, bool applyStyle = true, string pathToSave = "")
        {
            int itemsCount = items.Count;
            Log.GetLog().DebugFormat("Entering CreateExcel, title: {0} number of columns: {1}, number of items: {2}", title, columns.Count, itemsCount);
            Log.GetLog().Debug("Creating new Excel workbook");
            Workbook workbook = new Workbook();
            Worksheet worksheet = workbook.Worksheets[0];

            if (principal.Lang == "he-IL") { worksheet.DisplayRightToLeft = true; }

            // Shared red fill, applied to a whole row when the red-column comparison finds a
            // mismatch. The StyleFlag limits ApplyStyle to cell shading.
            Style style = workbook.CreateStyle();
            style.Pattern = BackgroundType.Solid;
            style.ForegroundColor = Color.Red;
            StyleFlag styleFlag = new StyleFlag();

            styleFlag.CellShading = true;

            int headerRowsCount = 0;

            // The logo is placed at A1, and rows are reserved below it so the grid starts under
            // the image.
            if (!string.IsNullOrWhiteSpace(imageBase64))
            {
                byte[] bytes = Convert.FromBase64String(imageBase64);
                MemoryStream ms = new MemoryStream(bytes);

                worksheet.Pictures.Add(0, 0, ms);
                System.Drawing.Image img = Base64ToImage(imageBase64);

                // Converts the pixel width to column-width units at 0.0999 per pixel; for example,
                // a 640 px image gives 63.936.
                double genWidth = img.Width * 0.01 * 9.99;

                bool mustStop = false;
                int lastIndex = 0;
                double itemWidth = 0;
                // Adds column widths from column 0 until the running total exceeds the image
                // width. lastIndex ends as the column where that happens, so the white fill below
                // covers every column the image spans.
                while (!mustStop)
                {
                    var cell = worksheet.Cells[0, lastIndex];
                    itemWidth += worksheet.Cells.GetColumnWidth(lastIndex);
                    if (itemWidth > genWidth)
                    {
                        mustStop = true;
                    }
                    else
                    {
                        lastIndex++;
                    }
                }


                // For example, a 120 px tall image gives 120 * 72 / 96 = 90 points.
                double imgHeight = img.Height * 72d / 96d; // 96 = dpi of image; 72 = dpi of excel
                bool mustStopH = false;
                double itemHeight = 0;
                int cielingHeaderIndex = 0;
                // Paints each row white across columns 0..lastIndex and adds its height until the
                // total exceeds the image height. The count of rows used becomes headerRowsCount,
                // the offset for all item rows.
                while (!mustStopH)
                {
                    for (int indexN = 0; indexN <= lastIndex; indexN++)
                    {
                        var cell = worksheet.Cells[cielingHeaderIndex, indexN];
                        var cellStyle = cell.GetStyle();
                        cellStyle.ForegroundColor = Color.White;
                        cellStyle.Pattern = BackgroundType.Solid;
                        cell.SetStyle(cellStyle);
                    }


                    itemHeight += worksheet.Cells.GetRowHeight(cielingHeaderIndex);
                    cielingHeaderIndex++;
                    if (itemHeight > imgHeight)
                    {
                        mustStopH = true;
                    }
                }

                headerRowsCount = cielingHeaderIndex;
            }

            // Set by the first column whose field is Items and never cleared. From then on, every
            // non-header cell written is centred.
            bool failed = false;
            // Worksheet row offset for the current item. It is separate from i because a deleted
            // row is rewritten by the next item.
            int indexItems = 0;
            Log.GetLog().Debug("CreateExcel - inserting lines");
            for (int i = 0; i < items.Count; i++)
            {
                Log.GetLog().DebugFormat("CreateExcel - Writing line {0} of {1}", i, itemsCount);
                var item = items[i];
                for (int j = 0; j < columns.Count; j++)
                {
                    var itm = item[j] ?? string.Empty;
                    var column = columns[j];
                    Cell cell = worksheet.Cells[headerRowsCount + indexItems, j];
                    if (itm.Length > MAX_CHAR_LENGTH)
                    {
                        itm = itm.Substring(0, MAX_CHAR_LENGTH);
                    }
                    // The text is written first. A numeric column (DataType 3) whose text parses
                    // as a double is then rewritten as a number, so Excel treats it as numeric.
                    cell.PutValue(itm);
                    if (applyStyle)
                    {
                        var cellStyle = cell.GetStyle();
                        cellStyle.IsTextWrapped = true;
                        cell.SetStyle(cellStyle);
                    }

                    if (column.field == "Items")
                    {
                        failed = true;
                    }

                    if (column.DataType == 3 && double.TryParse(itm, out double value))
                    {
                        cell.PutValue(value);
                    }

                    // The first item row is the header. It gets bold white text on a blue fill,
                    // and it sets each column's width.
                    if (indexItems == 0)
                    {
                        Style cellStyle = cell.GetStyle();
                        cellStyle.Font.IsBold = true;
                        cellStyle.HorizontalAlignment = TextAlignmentType.Center;
                        cellStyle.ForegroundColor = Color.FromArgb(8, 78, 134);
                        cellStyle.Pattern = BackgroundType.Solid;
                        cellStyle.Font.Color = Color.White;
                        cell.SetStyle(cellStyle);

                        double size = 0;
                        size = column.width;

                        if (size > 0)
                        {
                            // Converts the grid width to Excel width units, with 15 as the
                            // minimum. For example, 150 gives 150/7.5+3 = 23, while 60 gives 11
                            // and is raised to 15.
                            size = (size / 7.5) + 3;
                        }

                        size = size > 15 ? size : 15;
                        worksheet.Cells.SetColumnWidth(j, size);
                    }
                    else
                    {
                        string fieldId = column.id;

                        if (GetFormatDic.ContainsKey(fieldId))
                        {
                            // Formatters run after the value is written because they read
                            // cell.Value.
                            GetFormatDic[fieldId](worksheet, cell, item, j, indexItems, columns);
                        }

                        if (failed)
                        {
                            Style cellStyle = cell.GetStyle();
                            cellStyle.HorizontalAlignment = TextAlignmentType.Center;
                            cell.SetStyle(cellStyle);
                        }

                    }
                }

                // original vs copy with coloring red
                if (redColumns != null && redColumns.Count == 2 && indexItems > 0)
                {
                    string shtepinguColumn1 = worksheet.Cells[headerRowsCount + indexItems, redColumns[0] - 1].Value.ToString().Trim();//להתמצא כי לא 2 העמודות המיותרות
                    string shtepinguColumn2 = worksheet.Cells[headerRowsCount + indexItems, redColumns[1] - 1].Value.ToString().Trim();
                    // A row differs when the first column is non-empty and not equal to the
                    // second. With onlyOriginal, that row is deleted and indexItems is stepped
                    // back, so the next item is written into the same worksheet row. Otherwise the
                    // row is shaded red.
                    if (!string.IsNullOrEmpty(shtepinguColumn1) && shtepinguColumn1 != shtepinguColumn2)
                    {
                        if (onlyOriginal)
                        {
                            worksheet.Cells.DeleteRow(headerRowsCount + indexItems);
                            indexItems--;
                        }
                        else
                        {
                            Row row = worksheet.Cells.GetRow(headerRowsCount + indexItems);
                            row.ApplyStyle(style, styleFlag);
                        }
                    }
                }
                indexItems++;
            }

            Log.GetLog().Debug("CreateExcel - Setting filter range");
            int headerColumn = items[0].Count;

            // Inserts an empty row at the top, which pushes the logo area and grid down by one
            // row.
            if (showHeaderAndFooter)
            {
                worksheet.Cells.InsertRow(0);
            }


            MemoryStream outputStream = new MemoryStream();
            if (format == ExportFormat.Xlsx)
            {
                if (!string.IsNullOrEmpty(pathToSave))
                {
                    Log.GetLog().Debug("CreateExcel - Saving to disk");
                    workbook.Save(pathToSave, SaveFormat.Xlsx);
                }
                else
                {
                    Log.GetLog().Debug("CreateExcel - Saving to memory stream");
                    workbook.Save(outputStream, SaveFormat.Xlsx);
                }
            }

            // Disposed only after saving, so the returned stream already holds the complete file.
            workbook.Dispose();
            Log.GetLog().Debug("Exiting CreateExcel");
            return outputStream;
        }

        /// <summary>
        /// Uses month-first only when the principal's DateFormat starts with MM/dd/yyyy, and
        /// day-first otherwise, including when principal is null.
        /// </summary>
        private string GetDateFormat(PrincipalItem principal, DateTime dateTime)
        {
            string dateFormat = "dd/MM/yyyy";
            if (principal != null && principal.DateFormat != null && principal.DateFormat.StartsWith("MM/dd/yyyy"))
            {
                dateFormat = "MM/dd/yyyy";
            }

            string dateTimeStr = dateTime.ToString(dateFormat);
            return dateTimeStr;
        }

        /// <summary>
        /// Turns a subject cell into a link to its item page, taking the DocID from the same data
        /// row.
        /// </summary>
        private void GetFormatSubject(Worksheet sheet, Cell cell, List<string> item, int row, int line, List<GridColumn> columns)
        {
            int docIdIndex = 0;
            try
            {
                var docIdColumns = columns.Where(c => c.id == "DocID").ToList();
                // With several DocID columns, the nearest one at or to the left of this column is
                // used. For example, with columns [DocID, Subject, DocID, Subject], the Subject at
                // index 3 uses index 2. With none, or on error, index 0 is used.
                if (docIdColumns.Count > 1)
                {
                    for (int index = row; index >= 0; index--)
                    {
                        if (columns[index].id == "DocID")
                        {
                            docIdIndex = index;
                            break;
                        }
                    }
                }
                else if (docIdColumns.Count == 1)
                {
                    docIdIndex = columns.FindIndex(c => c.id == "DocID");
                    docIdIndex = docIdIndex > 0 ? docIdIndex : 0;
                }
            }
            catch (Exception e)
            {
                Log.ServerLog.Error("Export Excel could not find docID column!!!", e);
                docIdIndex = 0;
            }

            string subjectItem = "";
            if (cell.Value != null)
            {
                subjectItem = cell.Value.ToString();
            }

            // No link is added when the DocID cell is empty. The link text is the subject already
            // in the cell.
            if (!string.IsNullOrEmpty(item[docIdIndex]) && sheet.Hyperlinks.Count < MAX_HYPERLINKS_LENGTH)
            {
                string link = $@"{BaseUrl}?Selected={{""DelegateID"": {DelegateID}}}&ExtraParams={{""Page"":""Item"",""DocID"":{item[docIdIndex]}}}";
                sheet.Hyperlinks.Add(cell.Name, cell.Name, link, subjectItem, "");
            }
        }

        private void GetFormatDueDate(Worksheet sheet, Cell cell, List<string> item, int row, int line, List<GridColumn> columns)
        {
            string value = "";
            if (cell.Value != null)
            {
                value = cell.Value.ToString();
            }

            // The font turns red when the date that GetValue returns for the cell text, given
            // DateTime.Now, is earlier than today.
            if (value.GetValue(DateTime.Now).CompareTo(DateTime.Today) < 0)
            {
                Style style = cell.GetStyle();
                style.Font.Color = System.Drawing.Color.Red;
                cell.SetStyle(style);
            }
        }

        private void GetFormatCloseItems(Worksheet sheet, Cell cell, List<string> item, int row, int line, List<GridColumn> columns)
        {
            Style style = cell.GetStyle();
            style.Font.Color = System.Drawing.Color.Green;
            cell.SetStyle(style);
        }

        private void GetFormatLateItems(Worksheet sheet, Cell cell, List<string> item, int row, int line, List<GridColumn> columns)
        {
            Style style = cell.GetStyle();
            style.Font.Color = System.Drawing.Color.Red;
            cell.SetStyle(style);
        }

        private void GetFormatOnTimeItems(Worksheet sheet, Cell cell, List<string> item, int row, int line, List<GridColumn> columns)
        {
            Style style = cell.GetStyle();
            style.Font.Color = System.Drawing.Color.LightBlue;
            cell.SetStyle(style);
        }

        /// <summary>
        /// Cell text is a '|'-separated list of docId=label pairs. Only the first pair that splits
        /// into exactly two parts is used. For example, "12=Inbox|34=Sent" links to DocID 12 with
        /// the text "Inbox".
        /// </summary>
        private void GetFormatAppearsIn(Worksheet sheet, Cell cell, List<string> item, int row, int line, List<GridColumn> columns)
        {
            string value = "";
            if (cell.Value != null)
            {
                value = cell.Value.ToString();
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                string[] appearsInArr = value.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                value = "";
                string spliter = "";

                foreach (string split in appearsInArr)
                {
                    string[] appearsInDocIdArr = split.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (appearsInDocIdArr.Length == 2)
                    {
                        value += spliter + appearsInDocIdArr[1];
                        spliter = ", ";
                        if (!string.IsNullOrEmpty(appearsInDocIdArr[0]) && sheet.Hyperlinks.Count < MAX_HYPERLINKS_LENGTH)
                        {
                            string link = $@"{BaseUrl}?p=Item&DocID={appearsInDocIdArr[0]}&UserID={DelegateID}";
                            // The label is passed as the hyperlink's display text. The cell's
                            // stored value is not reassigned here.
                            sheet.Hyperlinks.Add(cell.Name, cell.Name, link, value, "");
                        }
                        break;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Decodes base64 image data into a System.Drawing.Image. CreateExcel uses it only to read
        /// the pixel width and height.
        /// </summary>
        public System.Drawing.Image Base64ToImage(string base64String)
        {
            // Convert Base64 String to byte[]
            byte[] imageBytes = Convert.FromBase64String(base64String);
            MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);

            // Convert byte[] to Image
            ms.Write(imageBytes, 0, imageBytes.Length);
            System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
            return image;
        }
    }
}
