/*
 * Builds report decorations for spreadsheet exports and converts items into the flat row model
 * used by the older Excel export. The header helpers come in two families: the Syncfusion XlsIO
 * overloads address 1-based cell ranges, and the Aspose.Cells overloads take 0-based cell indexes.
 * In both families the title sits over the left half of the columns, with the logo and creation
 * text toward the right, and the in-sheet logo is located by GetImagePath. SaveExcelToPdfStream
 * converts a Syncfusion workbook to Aspose, applies page setup, then writes repeating page headers
 * and footers on the first sheet before saving as PDF.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using SelraNia.Common.Entities;
using SelraNia.Common.Excel;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Resources;
using static SelraNia.Server.Data.Dashboard.FilesModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using Aspose.Cells;
using Syncfusion.XlsIO;
using FieldValue = SelraNia.Shared.Web.Common.Entities.Templates.FieldValue;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Common.Helpers
{
    public static class ExportHelper
    {
        /// <summary>
        /// Order matters: the title and logo go on startRow first, then AddCreatedOnToExcel inserts
        /// a new row at startRow + 1, which pushes everything below down by one before the
        /// created-by line is written at lastRow as given.
        /// </summary>
        public static void AddHeaderAndFooterToExcel(IWorksheet DataSheet, bool isRtl, int startRow, int lastRow,
            int startColumn, int columnsLength, string reportTitle, string principalName,
            string dateString)
        {
            AddTitleToExcel(DataSheet, columnsLength, startColumn, startRow, isRtl, reportTitle);
            AddLogoImageToExcel(DataSheet, columnsLength, startColumn, startRow);
            AddCreatedOnToExcel(DataSheet, columnsLength, startRow, isRtl, dateString);
            AddCreatedByToExcel(DataSheet, columnsLength, isRtl, lastRow, principalName);
        }

        /// <summary>
        /// Writes only the title and logo on startRow; it inserts no created-on row and adds no
        /// created-by line.
        /// </summary>
        public static void AddHeaderTitleAndLogo(IWorksheet DataSheet, bool isRtl, int startRow, int lastRow,
            int startColumn, int columnsLength, string reportTitle)
        {
            AddTitleToExcel(DataSheet, columnsLength, startColumn, startRow, isRtl, reportTitle);
            AddLogoImageToExcel(DataSheet, columnsLength, startColumn, startRow);
        }

        /// <summary>
        /// Aspose counterpart of the overload above, so startRow and startColumn are 0-based here.
        /// </summary>
        public static void AddHeaderTitleAndLogo(Worksheet DataSheet, bool isRtl, int startRow, int lastRow,
            int startColumn, int columnsLength, string reportTitle)
        {
            AddTitleToExcel(DataSheet, columnsLength, startColumn, startRow, isRtl, reportTitle);
            AddLogoImageToExcel(DataSheet, columnsLength, startColumn, startRow);
        }


        public static void SaveExcelToPdfStream(IWorkbook workbook, PageOrientationEnum pageOrientation,
            string dateString, string reportTitle, string principalName, ref MemoryStream stream)
        {
            Log.ServerLog.Debug("Creating PDF");

            // Page setup, headers and footers are applied to the converted Aspose copy, and that
            // copy is what gets saved.
            var asposeWorkbook = Modal.ConvertSyncfusionWorkbookToAsposeWorkbook(workbook);
            var fileOptions = new PdfSaveOptions();
            // Fits all columns of each sheet across one page width in the PDF.
            fileOptions.AllColumnsInOnePagePerSheet = true;

            /*get datasheet*/
            var dataSheet = asposeWorkbook.Worksheets[0];
            // Page setup must run before the header, because InsertPDFPagesHeader adds to
            // TopMargin and SetDataSheetPageProperties would otherwise reset it to 1.
            SetDataSheetPageProperties(ref dataSheet, pageOrientation);

            // Only the first worksheet receives these headers and footers.
            InsertPDFPagesHeader(ref dataSheet, dateString, reportTitle, workbook.IsRightToLeft);
            InsertPDFPagesFooter(ref dataSheet, principalName, workbook.IsRightToLeft);

            asposeWorkbook.Save(stream, fileOptions);
        }

        /// <summary>
        /// Flattens an Item into ExcelItemOld: principal lists become joined name and id strings,
        /// reminders become UTC dates or Entity.NULL_DATE, and field values are copied. CC,
        /// CreatedBy, CreatedByDelegate, Folder, Template and TO are dereferenced directly, so each
        /// must be non-null; From, Reminders and FieldsValues may be null.
        /// </summary>
        public static ExcelItemOld ConvertItemToOldExcelItem(Item item)
        {
            var oldItem = new ExcelItemOld();
            oldItem.AppearsIn = item.AppearsIn;
            oldItem.CC = string.Join(", ", item.CC.Select(x => x.Name));
            // Ids are joined with "," here but with ", " for TOIds, so CC ids 3 and 7 give "3,7"
            // while the same TO ids give "3, 7".
            oldItem.CCIds = string.Join(",", item.CC.Select(x => x.ID.ToString()));
            oldItem.CreatedBy = item.CreatedBy.Name;
            oldItem.CreatedOn = item.CreatedOn;
            oldItem.Description = item.Description;
            oldItem.DocID = item.DocID;
            oldItem.DocType = item.DocType;
            oldItem.DueDate = item.DueDate;
            oldItem.FolderID = item.Folder.ID;
            oldItem.From = item.From != null ? item.From.Name : "";
            oldItem.FromDelegate = item.CreatedByDelegate.Name;
            // A missing sender becomes an empty name and the id text "-1".
            oldItem.FromIds = item.From != null ? item.From.ID.ToString() : "-1";
            oldItem.ModifiedOn = item.ModifiedOn;
            oldItem.OriginalDueDate = item.OriginalDueDate;
            oldItem.Priority = item.Priority;
            oldItem.PublishedDate = item.PublishedDate;
            oldItem.Reference = item.Reference;


            // The personal reminder is the first one whose AccountID equals the sender's id; with
            // no sender nothing matches, and ReminderMe falls back to Entity.NULL_DATE.
            Reminder reminder = item.Reminders?.FirstOrDefault(x => item.From != null && x.AccountID == item.From.ID);
            oldItem.ReminderMe = reminder != null && reminder.ReminderDate.HasValue
                ? reminder.ReminderDate.Value.ToUniversalTime()
                : Entity.NULL_DATE;


            // The shared reminder is the first one with AccountID and UserID both 0 and
            // CustomFieldId 2.
            reminder = item.Reminders?.FirstOrDefault(x =>
                x.AccountID == 0 && x.UserID == 0 && x.CustomFieldId == 2);
            oldItem.ReminderAll = reminder != null && reminder.ReminderDate.HasValue
                ? reminder.ReminderDate.Value.ToUniversalTime()
                : Entity.NULL_DATE;

            oldItem.StartDate = item.StartDate;
            oldItem.Status = item.Status;
            oldItem.StatusDate = item.StatusDate;
            oldItem.Subject = item.Subject;
            oldItem.TemplateID = (int) item.Template.ID;
            oldItem.TO = string.Join(", ", item.TO.Select(x => x.Name));
            oldItem.TOIds = string.Join(", ", item.TO.Select(x => x.ID.ToString()));

            oldItem.FieldsValues = new List<FieldValue>();
            oldItem.CustomFields = new Dictionary<string, string>();
            if (item.FieldsValues != null)
            {
                item.FieldsValues.ForEach(fv =>
                {
                    oldItem.FieldsValues.Add(new FieldValue
                    {
                        DocID = fv.DocID,
                        FieldID = fv.FieldID,
                        Key = fv.Key,
                        PrincipalID = fv.PrincipalID,
                        PrincipalName = fv.PrincipalName,
                        Value = fv.Value
                    });
                    // FieldsValues keeps every entry, but CustomFields keeps only the first value
                    // per FieldID: values "a" then "b" for field 5 give CustomFields["5"] = "a".
                    if (!oldItem.CustomFields.ContainsKey(fv.FieldID.ToString()))
                    {
                        oldItem.CustomFields.Add(fv.FieldID.ToString(), fv.Value);
                    }
                });
            }

            return oldItem;
        }


        /// <summary>
        /// Writes the created-by label and name across the right half of lastLine, aligned right,
        /// or left on right-to-left sheets; with 8 columns that is columns 5 to 8.
        /// </summary>
        public static void AddCreatedByToExcel(IWorksheet dataSheet, int columnsCount, bool isRtl, int lastLine,
            string principalName)
        {
            Log.ServerLog.Debug("Adding created by to excel file");

            /*create worker name*/
            IRange titleRange2 = dataSheet.Range[lastLine, columnsCount / 2 + 1, lastLine, columnsCount];
            titleRange2.Merge();
            titleRange2.CellStyle.Font.Size = 10;
            titleRange2.CellStyle.VerticalAlignment = ExcelVAlign.VAlignTop;
            titleRange2.CellStyle.HorizontalAlignment = isRtl ? ExcelHAlign.HAlignLeft : ExcelHAlign.HAlignRight;
            titleRange2.Text = string.Format("{0}: {1}", Strings.CreatedBy, principalName);
            titleRange2.RowHeight = 15;
        }

        public static void AddCreatedOnToExcel(IWorksheet dataSheet, int columnsCount, int startRow, bool isRtl,
            string dateString)
        {
            //add created on
            Log.ServerLog.Debug("Adding created on to excel file");

            // InsertRow shifts row startRow + 1 and every later row down by one, so row numbers
            // the caller computed for content below startRow are one higher afterwards.
            dataSheet.InsertRow(startRow + 1);
            // Clears any merges across the new row before merging only its right half, so the
            // created-on text spans columns columnsCount / 2 + 1 to columnsCount.
            dataSheet.Range[startRow + 1, 1, startRow + 1, columnsCount].UnMerge();

            IRange titleRange3 = dataSheet.Range[startRow + 1, columnsCount / 2 + 1, startRow + 1, columnsCount];
            titleRange3.Merge();
            titleRange3.CellStyle.Font.Size = 10;
            titleRange3.CellStyle.VerticalAlignment = ExcelVAlign.VAlignTop;
            titleRange3.CellStyle.HorizontalAlignment = isRtl ? ExcelHAlign.HAlignLeft : ExcelHAlign.HAlignRight;
            titleRange3.Text = string.Format("{0}: {1}", Strings.CreatedOn, dateString);
            titleRange3.RowHeight = 15;
        }

        /// <summary>
        /// Derives the Images folder from the application base directory using one of three
        /// layouts. It returns the full path of the first file named SelraNia.*, or an empty string
        /// when the folder or file is missing or any step throws.
        /// </summary>
        public static string GetImagePath()
        {
            Log.GetLog().DebugFormat("Entering GetImagePath, BaseDirectory: {0}",
                AppDomain.CurrentDomain.BaseDirectory);

            var imagesPath = "";
            try
            {
                // Example: a base directory of C:\src\SelraNia.Server\App\bin\ is cut just before
                // "SelraNia.Server\" and yields
                // C:\src\SelraNia.Server\SelraNia.Server.WebApp\Images.
                if (AppDomain.CurrentDomain.BaseDirectory.IndexOf("SelraNia.Server\\") > -1)
                {
                    imagesPath = AppDomain.CurrentDomain.BaseDirectory.Substring(0,
                        AppDomain.CurrentDomain.BaseDirectory.IndexOf("SelraNia.Server\\")) +
                                 "SelraNia.Server\\SelraNia.Server.WebApp\\Images";
                }
                else if (AppDomain.CurrentDomain.BaseDirectory.IndexOf("SelraNiaServer\\") > -1)
                {
                    imagesPath = AppDomain.CurrentDomain.BaseDirectory.Substring(0,
                        AppDomain.CurrentDomain.BaseDirectory.IndexOf("SelraNiaServer\\")) +
                                 "SelraNiaServer/WebServer/Web/Images";
                }
                else
                {
                    // This fallback cuts at the first backslash after the first "SelraNia". If the
                    // base directory has no "SelraNia", index is -1, IndexOf throws, and the catch
                    // leads to an empty string.
                    var index = AppDomain.CurrentDomain.BaseDirectory.IndexOf("SelraNia");
                    imagesPath = AppDomain.CurrentDomain.BaseDirectory.Substring(0,
                                     AppDomain.CurrentDomain.BaseDirectory.IndexOf("\\", index)) +
                                 "/WebServer/Web/Images";
                }

                Log.ServerLog.DebugFormat("Getting Logo image from path {0}", imagesPath);
                if (Directory.Exists(imagesPath))
                {
                    // Directory.GetFiles doesn't guarantee an order, so when several SelraNia.*
                    // files exist, which one becomes the logo isn't fixed.
                    var files = Directory.GetFiles(imagesPath, "SelraNia.*");

                    if (files.Length > 0)
                    {
                        var logo = new FileInfo(files[0]);
                        if (logo.Exists)
                        {
                            return logo.FullName;
                        }
                        else
                        {
                            Log.ServerLog.Debug("Logo image doesn't exist");
                        }
                    }
                    else
                    {
                        Log.ServerLog.Debug("Logo image doesn't exist");
                    }
                }
                else
                {
                    Log.ServerLog.Debug("Couldn't find directoy");
                }
            }
            catch (Exception ex)
            {
                Log.GetLog()
                    .Error("Error getting logo, BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory, ex);
            }

            return string.Empty;
        }


        public static void AddLogoImageToExcel(IWorksheet dataSheet, int columnsCount, int startColumn, int startRow)
        {
            // Merges the last two columns of startRow to hold the logo; with 8 columns that is
            // columns 7 and 8.
            IRange titleRange2 = dataSheet.Range[startRow, columnsCount - 1, startRow, columnsCount];
            titleRange2.Merge();

            var imagesPath = GetImagePath();

            // An empty path means no logo, so the sheet gets no picture and the row height stays
            // unchanged.
            if (imagesPath != string.Empty)
            {
                Image image = Image.FromFile(imagesPath);
                dataSheet.Pictures.AddPicture(startColumn, columnsCount, image);
                // The row is resized to the image's Height so the logo row is tall enough for the
                // picture.
                titleRange2.RowHeight = image.Height;
            }
            else
            {
                Log.ServerLog.Debug("Logo image doesn't exist, no need inserting to excel");
            }
        }

        public static void AddTitleToExcel(IWorksheet dataSheet, int columnsCount, int startColumn, int startRow,
            bool isRtl,
            string reportTitle)
        {
            //add title
            Log.ServerLog.Debug(string.Format("Adding title '{0}' to excel file", reportTitle));

            // The title spans startColumn to columnsCount / 2; with startColumn 1 and 8 columns
            // that is columns 1 to 4, which leaves 5 to 8 for the logo and creation text.
            IRange titleRange = dataSheet.Range[startRow, startColumn, startRow, columnsCount / 2];
            titleRange.Merge();
            titleRange.CellStyle.Font.Size = 15;
            titleRange.CellStyle.Font.Bold = true;
            titleRange.CellStyle.Font.Underline = ExcelUnderline.Single;
            titleRange.CellStyle.VerticalAlignment = ExcelVAlign.VAlignTop;
            // Alignment is mirrored: right on right-to-left sheets, left otherwise, and the
            // created-on and created-by lines take the opposite side.
            titleRange.CellStyle.HorizontalAlignment = isRtl ? ExcelHAlign.HAlignRight : ExcelHAlign.HAlignLeft;
            titleRange.Text = reportTitle;
        }

        public static void AddTitleToExcel(Worksheet dataSheet, int columnsCount, int startColumn, int startRow,
            bool isRtl,
            string reportTitle)
        {
            //add title
            Log.ServerLog.Debug(string.Format("Adding title '{0}' to excel file", reportTitle));

            // Aspose takes a first row, first column, row count and column count, all 0-based;
            // with startColumn 1 and 8 columns this merges 8 / 2 - 1 + 1 = 4 cells, columns 1 to
            // 4.
            dataSheet.Cells.Merge(startRow, startColumn, 1, columnsCount / 2 - startColumn + 1);
            Cell titleRange = dataSheet.Cells[startRow, startColumn];
            // The style changes below reach the cell only when SetStyle applies them after the
            // value is put.
            Style cellStyle = titleRange.GetStyle();

            cellStyle.Font.Size = 15;
            cellStyle.Font.IsBold = true;
            cellStyle.Font.Underline = FontUnderlineType.Single;
            cellStyle.VerticalAlignment = TextAlignmentType.Top;
            cellStyle.HorizontalAlignment = isRtl ? TextAlignmentType.Right : TextAlignmentType.Left;
            titleRange.PutValue(reportTitle);

            titleRange.SetStyle(cellStyle);
        }


        public static void AddLogoImageToExcel(Worksheet dataSheet, int columnsCount, int startColumn, int startRow)
        {
            // Merges from column columnsCount / 2 + 1 over columnsCount - columnsCount / 2 cells;
            // with 8 columns that is 4 cells, columns 5 to 8.
            dataSheet.Cells.Merge(startRow, columnsCount / 2 + 1, 1, columnsCount - columnsCount / 2);
            Cell titleRange2 = dataSheet.Cells[startRow, columnsCount / 2 + 1];
            var imagesPath = GetImagePath();

            if (imagesPath != string.Empty)
            {
                Image image = Image.FromFile(imagesPath);
                var ms = new MemoryStream();
                // Pictures.Add is given a stream here, so the loaded image is saved into one in
                // its original format.
                image.Save(ms, image.RawFormat);

                // The picture is anchored at startRow and column columnsCount - 1, which is column
                // 7 for 8 columns, inside the merged right-hand block.
                dataSheet.Pictures.Add(startRow, columnsCount - 1, ms);
                dataSheet.Cells.GetRow(startRow).Height = image.Height;
            }
            else
            {
                Log.ServerLog.Debug("Logo image doesn't exist, no need inserting to excel");
            }
        }

        /// <summary>
        /// Sets orientation, margins and print-title rows on an Aspose sheet; the numbers in the
        /// log message are literals and must be kept in step with the assignments below.
        /// </summary>
        public static void SetDataSheetPageProperties(ref Worksheet dataSheet, PageOrientationEnum pageOrientation)
        {
            Log.ServerLog.Debug(string.Format(
                "Setting DataSheet page properties: Top: {0}, Bottom: {1}, Left: {2}, Right: {3}, Orientation: {4}",
                1, 1, 0.25, 0.25, pageOrientation.ToString()));

            // Horizontal maps to landscape; every other orientation value gives portrait.
            dataSheet.PageSetup.Orientation = pageOrientation == PageOrientationEnum.Horizontal
                ? PageOrientationType.Landscape
                : PageOrientationType.Portrait;
            // Rows 2 and 3 of the sheet repeat at the top of every printed page.
            dataSheet.PageSetup.PrintTitleRows = "$2:$3";
            dataSheet.PageSetup.BottomMargin = 1d;
            dataSheet.PageSetup.LeftMargin = 0.25d;
            dataSheet.PageSetup.RightMargin = 0.25d;
            dataSheet.PageSetup.TopMargin = 1d;
            dataSheet.PageSetup.HeaderMargin = 0.25d;
            dataSheet.PageSetup.FooterMargin = 0.25d;
        }

        /// <summary>
        /// Fills the repeating page header: the logo, when found, and the created-on text share one
        /// side section, and the report title takes the opposite one. Aspose numbers the sections 0
        /// left, 1 centre and 2 right, so a left-to-right sheet puts the logo and date on the right
        /// and the title on the left, and a right-to-left sheet swaps them.
        /// </summary>
        public static void InsertPDFPagesHeader(ref Worksheet dataSheet, string dateString, string reportTitle,
            bool isRtl)
        {
            Log.ServerLog.Debug("Inserting Header to PDF file");

            var headerData = "";
            var headerPhoto = isRtl ? (short) 0 : (short) 2;
            var headerText = isRtl ? (short) 2 : (short) 0;

            var imagesPath = string.Empty;

            // Builds the Images path with its own rules, separate from GetImagePath: one level
            // above the base directory, two levels up when the base directory contains
            // SelraNia.Distribution.Service, or under SelraNiaServer when that folder is in the
            // path.
            if (!AppDomain.CurrentDomain.BaseDirectory.Contains("SelraNiaServer\\"))
            {
                if (!AppDomain.CurrentDomain.BaseDirectory.Contains("SelraNia.Distribution.Service"))
                {
                    imagesPath = AppDomain.CurrentDomain.BaseDirectory +
                                 "../SelraNia.Server.WebApp/Images";
                }
                else
                {
                    imagesPath = AppDomain.CurrentDomain.BaseDirectory +
                                 "../../SelraNia.Server.WebApp/Images";
                }
            }
            else
            {
                imagesPath = AppDomain.CurrentDomain.BaseDirectory.Substring(0,
                                 AppDomain.CurrentDomain.BaseDirectory.IndexOf("SelraNiaServer\\")) +
                             "SelraNiaServer/WebServer/Web/Images";
            }

            Image test = null;

            if (Directory.Exists(imagesPath))
            {
                var files = Directory.GetFiles(imagesPath, "SelraNia.*");

                if (files.Length > 0)
                {
                    var logo = new FileInfo(files[0]);
                    if (logo.Exists)
                    {
                        Log.ServerLog.Debug("Logo image exists, inserting to header");

                        test = Image.FromFile(logo.FullName);
                        // The file is read as raw bytes because SetHeaderPicture is given a byte
                        // array.
                        using (var fs = new FileStream(logo.FullName, FileMode.Open, FileAccess.Read))
                        {
                            var image = new byte[fs.Length];
                            fs.Read(image, 0, (int) fs.Length);
                            dataSheet.PageSetup.SetHeaderPicture(headerPhoto, image);
                            // &G places the header picture, and the line break puts the creation
                            // text beneath it in the same section.
                            headerData = "&G\r\n";
                            // The top margin grows by 1.5 to make room for the picture; this adds
                            // to the value set by SetDataSheetPageProperties, so that call must
                            // come first.
                            dataSheet.PageSetup.TopMargin += 1.5;
                        }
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
                Log.ServerLog.Debug(string.Format("Couldn't find directoy {0}, not inserting image to PDF", imagesPath));
            }

            Log.ServerLog.Debug("Inserting Creation DateTime to header");
            // &"Tahoma" selects the font and &14 the size, followed by a space, the localized
            // created-on label, a colon and dateString, all appended after any picture code.
            headerData = headerData + "&" + "\"Tahoma\"" + "&" + 14 + " " + Strings.CreatedOn + ": " + dateString;
            dataSheet.PageSetup.SetHeader(headerPhoto, headerData);

            Log.ServerLog.Debug(string.Format("Inserting report name '{0}' to header", reportTitle));
            // The title goes in the opposite section, in bold Tahoma at size 20.
            dataSheet.PageSetup.SetHeader(headerText, "&\"Tahoma,Bold\"&20 " + reportTitle);
        }

        /// <summary>
        /// Puts the created-by line on the same side as the header's date (right, or left for
        /// right-to-left) and page numbers in the centre; &amp;P / &amp;N prints the current page
        /// and the total, such as 3 / 10.
        /// </summary>
        public static void InsertPDFPagesFooter(ref Worksheet worksheet, string principalName, bool isRightToLeft)
        {
            Log.ServerLog.Debug("Inserting Footer to PDF file");

            var footerLogin = isRightToLeft ? (short) 0 : (short) 2;
            var footerPageNumber = (short) 1;

            Log.ServerLog.Debug(string.Format("Inserting created by {0} to footer", principalName));
            worksheet.PageSetup.SetFooter(footerLogin,
                "&\"Tahoma\"" + "&" + 14 + Strings.CreatedBy + ": " + principalName);

            Log.ServerLog.Debug("Inserting page numbers to footer");
            worksheet.PageSetup.SetFooter(footerPageNumber, "&\"Tahoma\"&" + 14 + "&P / &N");
        }
    }
}
