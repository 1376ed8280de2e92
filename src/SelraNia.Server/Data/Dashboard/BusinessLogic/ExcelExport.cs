/*
 * Builds an Excel worksheet with Syncfusion XlsIO from grid column definitions and rows of cell
 * text, then saves it as XLS or renders it to PDF. The first row of items is styled as the header,
 * and body cells are formatted by callbacks chosen through the column id. Hyperlinks are built
 * from the dashboard URL and delegate id captured in the constructor. An optional Base64 logo is
 * placed at the top left. The data then starts below the rows the logo covers, and rows can be
 * filled red or dropped based on index lists or a comparison of two columns.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Extensions;
using SelraNia.Server.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Views;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    public class ExcelExport
    {
        #region delegate
        /// <summary>
        /// Signature shared by the body-cell formatters. CreateExcel passes the column index j as
        /// row and the sheet row counter i as line.
        /// </summary>
        private delegate void GetFormat(IWorksheet sheet, IRange cell, List<ItemForOldExcelLogic> item, int row, int line, List<GridColumn> columns);


        /// <summary>
        /// Maps a column id to the formatter applied to body cells in that column; ids not in the
        /// map get no extra formatting.
        /// </summary>
        private Dictionary<string, GetFormat> GetFormatDic = null;
        #endregion delegate

        /// <summary>
        /// Cell text longer than this is cut to its first 32000 characters before being written.
        /// </summary>
        private readonly int MAX_CHAR_LENGTH = 32000;

        /// <summary>
        /// Fills the formatter map and captures the dashboard base URL and delegate id.
        /// GetFormatSubject and GetFormatAppearsIn later put both into hyperlink addresses.
        /// </summary>
        public ExcelExport(long delegateID)
        {
            if (GetFormatDic == null)
            {
                GetFormatDic = new Dictionary<string, GetFormat>()
                {
                    { "Subject" ,  GetFormatSubject},
                    { "DueDate" ,  GetFormatDueDate},
                    { "AppearsIn" ,  GetFormatAppearsIn},
                    { "CloseItems" ,  GetFormatCloseItems},
                    { "LateItems" ,  GetFormatLateItems},
                    { "OnTimeItems" ,  GetFormatOnTimeItems}
                };
            }

            BaseUrl = DashboardModal.Modal.Url;
            DelegateID = delegateID;
        }

        private string BaseUrl = "";

        private long DelegateID = -1;

        /// <summary>
        /// Wraps each string in an ItemForOldExcelLogic, keeping row and column order, and forwards
        /// every other argument unchanged to the overload below.
        /// </summary>
        public MemoryStream CreateExcel(PrincipalItem principal, List<GridColumn> columns, List<List<string>> items,
             string imageBase64, string title = "", ExportFormat format = SelraNia.Shared.Web.Common.Entities.Enums.ExportFormat.Excel2007,
             List<int> redIndexes = null, bool showHeaderAndFooter = true, List<int> redColumns = null, bool onlyOriginal = false, bool wrapText = false, string pathToSave = "")
        {
            List<List<ItemForOldExcelLogic>> excelItems = new List<List<ItemForOldExcelLogic>>();
            items.ForEach(line =>
            {
                List<ItemForOldExcelLogic> excelItemsLine = new List<ItemForOldExcelLogic>();
                line.ForEach(value =>
                {
                    excelItemsLine.Add(new ItemForOldExcelLogic(value));
                });
                excelItems.Add(excelItemsLine);

            });
            return CreateExcel(principal, columns, excelItems, imageBase64, title, format, redIndexes, showHeaderAndFooter,
                redColumns, onlyOriginal, wrapText, pathToSave);
        }
        /// <summary>
        /// items must contain at least one row, because row 0 is written as the header and items[0]
        /// sets the filter width. Each row needs at least columns.Count entries.
        /// </summary>
        public MemoryStream CreateExcel(PrincipalItem principal, List<GridColumn> columns, List<List<ItemForOldExcelLogic>> items,
            string imageBase64, string title = "", ExportFormat format = SelraNia.Shared.Web.Common.Entities.Enums.ExportFormat.Excel2007, List<int> redIndexes = null, bool showHeaderAndFooter = true, List<int> redColumns = null, bool onlyOriginal = false, bool wrapText = false, string pathToSave = "")
        {
            int itemsCount = items.Count();
            Log.GetLog().DebugFormat("Entering CreateExcel, title: {0} number of columns: {1}, number of items: {2}", title, columns.Count, itemsCount);

            ExcelEngine excelEngine = new ExcelEngine();
            IApplication application = excelEngine.Excel;
            // Three worksheets are created, but only the first one is written and styled.
            IWorkbook workbook = application.Workbooks.Create(3);
            workbook.Version = ExcelVersion.Excel2007;
            // A he-IL principal gets a right-to-left workbook. That flag is later passed to the
            // header helper and checked again for PDF alignment.
            if (principal.Lang == "he-IL")
            {
                workbook.IsRightToLeft = true;
            }

            IWorksheet sheet = workbook.Worksheets[0];

            int dif = 0;
            // When a logo is given, the data is pushed down so the header row starts below the
            // picture. dif is the number of rows skipped.
            if (!string.IsNullOrWhiteSpace(imageBase64))
            {
                var image = Base64ToImage(imageBase64);
                sheet.Pictures.AddPicture(1, 1, image);

                // Adds column widths from column 1 until the sum passes the scaled picture width.
                // Example: target 20 with columns 8.43 wide gives sums 8.43, 16.86 and then 25.29,
                // so colCount ends at 2 and columns 1 to 3 are covered.
                var width = image.Width * 0.01 * 9.99;
                bool found = false;
                int colCount = 0;
                double currentWidth = 0;
                while (!found)
                {
                    var colWidth = sheet.Range[1, colCount + 1].ColumnWidth;
                    currentWidth += colWidth;
                    if (currentWidth > width)
                    {
                        found = true;
                    }
                    else
                    {
                        colCount++;
                    }
                }

                int rowCount = 0;
                // Pixels become points at 96 pixels per inch and 72 points per inch, so a
                // 40-pixel-high picture needs 30 points.
                var heigth = image.Height * 72.0 / 96;
                found = false;
                double currentHeight = 0;
                // Row by row, the cells under the picture in columns 1 to colCount+1 get a white
                // fill, and rows are counted until their combined height passes the picture
                // height. With 15-point rows and a 30-point picture, the sums are 15, 30 and 45,
                // so rowCount is 3.
                while (!found)
                {
                    for (int j = 0; j <= colCount; j++)
                    {
                        var cell = sheet.Range[rowCount + 1, j + 1];
                        cell.CellStyle.Color = Color.White;
                    }
                    var rowHeight = sheet.Range[rowCount + 1, 1].RowHeight;
                    currentHeight += rowHeight;
                    rowCount++;
                    if (currentHeight > heigth)
                    {
                        found = true;
                    }
                }

                // One extra row is left blank below the picture. In the example above dif is 4, so
                // the header lands on sheet row 5.
                dif = rowCount + 1;
            }

            bool hasItems = false;
            // i is the sheet row offset and is kept apart from line, because a dropped row
            // decrements i so the next line overwrites it.
            int i = 0;
            Log.GetLog().Debug("CreateExcel - inserting lines");
            for (var line = 0; line < items.Count; line++)
            {
                Log.GetLog().DebugFormat("CreateExcel - Writing line {0} of {1}", line, itemsCount);
                var item = items[line];
                //Writing the row
                for (int j = 0; j < columns.Count; j++)
                {
                    //Writing each cell 
                    var borderEnd = (item[j] != null && item[j].HasBorderEnd) ? true : false;
                    // A null item or a null value is written as an empty cell.
                    var text = item[j] == null ? "" : item[j].Value ?? string.Empty;
                    var column = columns[j];
                    var cell = sheet.Range[dif + i + 1, j + 1];
                    if (text.Length > MAX_CHAR_LENGTH)
                        text = text.Substring(0, MAX_CHAR_LENGTH);
                    cell.Text = text;
                    if (wrapText)
                    {
                        cell.WrapText = true;
                    }

                    if (column.field == "Items")
                    {
                        hasItems = true;
                    }

                    float f;
                    // Number columns whose text parses as a float are stored as numeric values;
                    // text that fails to parse stays as text.
                    if (column.DataType == ColumnDataType.NumberColumn && float.TryParse(text, out f))
                    {
                        cell.Number = (double)f;
                    }

                    // Row 0 is the header: bold, centered, white on a dark blue fill. It also sets
                    // every column's width.
                    if (i == 0)
                    {
                        //Headers
                        cell.CellStyle.Font.Bold = true;
                        cell.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                        cell.CellStyle.Color = System.Drawing.Color.FromArgb(8, 78, 134);
                        cell.CellStyle.Font.Color = ExcelKnownColors.White;
                        double width = 0;
                        width = column.width;
                        if (width > 0)
                        {
                            // Width conversion example: 150 becomes 150/7.5 + 3 = 23. Results
                            // under 15, including a width of 0, are raised to 15.
                            width = (width / 7.5) + 3;
                        }
                        width = width > 15 ? width : 15;
                        cell.ColumnWidth = width;
                    }
                    else
                    {
                        //Body
                        var id = column.id;
                        if (GetFormatDic.ContainsKey(id))
                        {
                            GetFormatDic[id].Invoke(sheet, cell, item, j, i, columns);
                        }
                        // hasItems is set while the header row passes an "Items" column, so it is
                        // already true for every body cell in that export.
                        if (hasItems)
                        {
                            cell.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                        }
                    }

                    if (borderEnd)
                    {
                        cell.CellStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thick;
                    }

                }

                // Index 0 is the header, so redIndexes counts the header row too.
                if (redIndexes != null && redIndexes.Contains(i))
                {
                    sheet.Range[dif + i + 1, 1, dif + i + 1, columns.Count].CellStyle.Color = System.Drawing.Color.Red;
                }

                // redColumns holds two 1-based column numbers. A body row whose first checked cell
                // is non-empty and differs from the second is either filled red or, when
                // onlyOriginal is set, cleared.
                if (redColumns != null && redColumns.Count == 2 && i > 0)
                {
                    var index1 = sheet.Range[dif + i + 1, redColumns[0]].Value.Trim();
                    var index2 = sheet.Range[dif + i + 1, redColumns[1]].Value.Trim();
                    if (!string.IsNullOrEmpty(index1) && index1 != index2)
                    {
                        if (onlyOriginal)
                        {
                            sheet.Range[dif + i + 1, 1, dif + i + 1, columns.Count].EntireRow.Clear();
                            // Decrementing i here, with the increment below, makes the next line
                            // reuse the cleared sheet row, so no gap is left.
                            i--;
                        }
                        else
                        {
                            sheet.Range[dif + i + 1, 1, dif + i + 1, columns.Count].CellStyle.Color = System.Drawing.Color.Red;
                        }
                    }
                }
                i++;
            }

            Log.GetLog().Debug("CreateExcel - Setting filter range");
            // The filter covers the header row only, spanning as many columns as the first row has
            // entries.
            var cellCount = items[0].Count;

            sheet.AutoFilters.FilterRange = sheet.Range[dif + 1, 1, dif + 1, cellCount];

            if (showHeaderAndFooter)
            {
                // Inserting row 1 shifts every written row down by one, freeing the top row for
                // the title and logo.
                sheet.InsertRow(1);
            }

            var resultExcel = new MemoryStream();
            if (format == ExportFormat.Excel2007)
            {
                if (showHeaderAndFooter)
                {
                    // The title and logo header is added only when no image was drawn at the top.
                    if (imageBase64 == null || imageBase64.Length == 0)
                    {
                        ExportHelper.AddHeaderTitleAndLogo(sheet, workbook.IsRightToLeft, 1, (items.Count() + 3), 1, columns.Count, title);
                    }

                }
                // With a path, the workbook is written to disk and the returned stream stays
                // empty. Both branches save in XLS format.
                if (!string.IsNullOrEmpty(pathToSave))
                {
                    Log.GetLog().Debug("CreateExcel - Saving to disk");
                    workbook.SaveAs(pathToSave, ExcelSaveType.SaveAsXLS);
                }
                else
                {
                    Log.GetLog().Debug("CreateExcel - Saving to memory stream");
                    workbook.SaveAs(resultExcel, ExcelSaveType.SaveAsXLS);
                }
            }
            else if (format == ExportFormat.PDF)
            {
                // Thin grey borders and top alignment are applied to a fixed block starting at
                // sheet row 2, spanning items.Count + 1 rows.
                sheet.Range[2, 1, items.Count + 2, columns.Count].BorderAround(ExcelLineStyle.Thin, System.Drawing.Color.FromArgb(128, 128, 128));
                sheet.Range[2, 1, items.Count + 2, columns.Count].BorderInside(ExcelLineStyle.Thin, System.Drawing.Color.FromArgb(128, 128, 128));
                if (principal.Lang == "he-IL" && workbook.IsRightToLeft)
                {
                    sheet.Range[2, 1, items.Count + 2, columns.Count].CellStyle.ReadingOrder = ExcelReadingOrderType.RightToLeft;
                    sheet.Range[2, 1, items.Count + 2, columns.Count].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                }

                sheet.Range[2, 1, items.Count + 2, columns.Count].VerticalAlignment = ExcelVAlign.VAlignTop;
                // The PDF receives the current date, formatted for the principal, along with the
                // title and the principal's name.
                ExportHelper.SaveExcelToPdfStream(workbook, PageOrientationEnum.Landscape, GetDateFormat(principal, DateTime.Now), title, principal.PrincipalName, ref resultExcel);
            }

            // Any format other than Excel2007 or PDF reaches this point with nothing saved, so an
            // empty stream is returned.
            workbook.Close();
            excelEngine.Dispose();
            Log.GetLog().Debug("Exiting CreateExcel");
            return resultExcel;
        }

        /// <summary>
        /// Uses dd/MM/yyyy unless the principal's DateFormat starts with "MM/dd/yyyy", so a setting
        /// of "MM/dd/yyyy HH:mm" also selects the month-first order.
        /// </summary>
        private string GetDateFormat(SelraNia.Shared.Web.Common.Entities.PrincipalItem principal, DateTime dateTime)
        {
            var dateFormat = "dd/MM/yyyy";
            if (principal != null && principal.DateFormat != null && principal.DateFormat.StartsWith("MM/dd/yyyy"))
            {
                dateFormat = "MM/dd/yyyy";
            }

            return dateTime.ToString(dateFormat);
        }


        /// <summary>
        /// Turns a subject cell into a link to its item page, using the DocID found in the same
        /// row.
        /// </summary>
        private void GetFormatSubject(IWorksheet sheet, IRange cell, List<ItemForOldExcelLogic> item, int row, int line, List<GridColumn> columns)
        {
            var itemDocIdColumnIndex = 0;
            try
            {
                var foundColumnDoc = columns.Where(c => c.id == "DocID").ToList();
                // With several DocID columns, it scans backward from this column and uses the
                // nearest DocID at or before it. If none lies at or before it, index 0 remains.
                if (foundColumnDoc.Count() > 1)
                {
                    //slow search we will search aways line before header
                    for (int i = row; i >= 0; i--)
                    {
                        if (columns[i].id == "DocID")
                        {
                            itemDocIdColumnIndex = i;
                            break;
                        }
                    }
                }
                else if (foundColumnDoc.Count() == 1)
                {
                    // FindIndex cannot return -1 here, because exactly one DocID column exists.
                    itemDocIdColumnIndex = columns.FindIndex(c => c.id == "DocID");
                    itemDocIdColumnIndex = itemDocIdColumnIndex > 0 ? itemDocIdColumnIndex : 0;
                }
            }
            catch (Exception ex)
            {
                SelraNia.Common.Logging.Log.ServerLog.Error("Export Excel could not find docID column!!!", ex);
                itemDocIdColumnIndex = 0;
            }

            // The link keeps the cell's current text as its display text.
            var itemDocId = cell.Text;

            // No link is added when the DocID cell is null or empty.
            if (item[itemDocIdColumnIndex] != null && !string.IsNullOrEmpty(item[itemDocIdColumnIndex].Value))
            {
                IHyperLink HLink = sheet.HyperLinks.Add(cell);
                HLink.Type = ExcelHyperLinkType.Url;
                HLink.Address = string.Concat(BaseUrl, "?Selected={\"DelegateID\": ", DelegateID, "}&ExtraParams={\"Page\":\"Item\",\"DocID\":", item[itemDocIdColumnIndex], "}");
                HLink.TextToDisplay = itemDocId;
            }
        }

        /// <summary>
        /// Font turns red when the value GetValue returns from the cell text, with DateTime.Now as
        /// argument, is earlier than today.
        /// </summary>
        private void GetFormatDueDate(IWorksheet sheet, IRange cell, List<ItemForOldExcelLogic> item, int row, int line, List<GridColumn> columns)
        {
            string cellValue = cell.Text;
            if (cellValue.GetValue(DateTime.Now).CompareTo(DateTime.Today) < 0)
            {
                cell.CellStyle.Font.Color = ExcelKnownColors.Red;
            }
        }
        /// <summary>
        /// Closed, late and on-time count columns get fixed font colors: green, red and blue-grey
        /// respectively.
        /// </summary>
        private void GetFormatCloseItems(IWorksheet sheet, IRange cell, List<ItemForOldExcelLogic> item, int row, int line, List<GridColumn> columns)
        {

            cell.CellStyle.Font.Color = ExcelKnownColors.Green;

        }

        private void GetFormatLateItems(IWorksheet sheet, IRange cell, List<ItemForOldExcelLogic> item, int row, int line, List<GridColumn> columns)
        {

            cell.CellStyle.Font.Color = ExcelKnownColors.Red;

        }
        private void GetFormatOnTimeItems(IWorksheet sheet, IRange cell, List<ItemForOldExcelLogic> item, int row, int line, List<GridColumn> columns)
        {

            cell.CellStyle.Font.Color = ExcelKnownColors.Blue_grey;

        }

        /// <summary>
        /// Reads "DocID=title" pairs separated by "|". Only the first pair with exactly two parts
        /// is shown and linked. For "12=Plan|34=Budget", the cell shows "Plan" and links with
        /// DocID=12.
        /// </summary>
        private void GetFormatAppearsIn(IWorksheet sheet, IRange cell, List<ItemForOldExcelLogic> item, int row, int line, List<GridColumn> columns)
        {
            string appearsIn = cell.Text;

            if (!string.IsNullOrWhiteSpace(appearsIn))
            {
                int appearsInDocIdColumnIndex = 0;
                try
                {
                    appearsInDocIdColumnIndex = columns.FindIndex(c => c.id == "DocID");
                    appearsInDocIdColumnIndex = appearsInDocIdColumnIndex > 0 ? appearsInDocIdColumnIndex : 0;
                }
                catch (Exception)
                {
                    SelraNia.Common.Logging.Log.ServerLog.Error("Export Excel could not find appearsInDocID column!!!");
                    appearsInDocIdColumnIndex = 0;
                }

                // Empty pieces are dropped, so a leading, trailing or doubled "|" adds no entries.
                var appearsInDocItems = appearsIn.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                appearsIn = "";
                var separator = "";
                foreach (var appearsInDocItem in appearsInDocItems)
                {
                    var appearsInDocPair = appearsInDocItem.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    // Pieces without "=", or with more than one "=" giving three or more parts,
                    // are skipped. If none qualifies, the cell text is left as it was.
                    if (appearsInDocPair.Length == 2)
                    {

                        appearsIn = appearsIn + separator + appearsInDocPair[1]; // title 
                        separator = ", ";
                        var appearsInDocID = appearsInDocPair[0];
                        if (string.IsNullOrEmpty(appearsInDocID))
                        {
                            break;
                        }

                        // Setting the display text replaces the raw pair list in the cell with the
                        // title. The early return stops at this first link.
                        IHyperLink HLink = sheet.HyperLinks.Add(cell);
                        HLink.Type = ExcelHyperLinkType.Url;
                        HLink.Address = string.Concat(BaseUrl, "?p=Item&DocID=", appearsInDocID, "&UserID=", DelegateID);
                        HLink.TextToDisplay = appearsIn;
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Decodes Base64 image data and loads it into a System.Drawing Image, used here for the
        /// header logo.
        /// </summary>
        public System.Drawing.Image Base64ToImage(string base64String)
        {
            // Convert Base64 String to byte[]
            byte[] imageBytes = Convert.FromBase64String(base64String);
            // The stream is not disposed, because a System.Drawing Image loaded from a stream
            // needs that stream open for as long as the image is used.
            var ms = new MemoryStream(imageBytes, 0, imageBytes.Length);

            // Convert byte[] to Image
            ms.Write(imageBytes, 0, imageBytes.Length);
            System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
            return image;
        }
    }
}
