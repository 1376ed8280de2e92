/*
 * Reads candidate lookup values for a field from an uploaded spreadsheet and returns them without
 * saving them. The client sends the file as a JSON object of byte values, which is rebuilt into a
 * stream and opened with Syncfusion XlsIO. Values from the first worksheet are checked against the
 * field's existing ABLookupValues rows and against each other. The response object holds Data (the
 * new values) and Message (an error text, or empty).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Common;
using SelraNia.Common.Logging;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using Syncfusion.XlsIO;
using NPoco;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using System.IO;
namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class ImportValuesFromExcelHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            var fieldID = context.GetValue<long>("fieldID", -1);
            // The extension comparison below uses exact, case-sensitive string equality, including
            // the dot, such as ".xlsx".
            var allowedFileExtensions = context.GetValue("allowedFileExtensions", "[]").ToObject<List<string>>();

            PrincipalItem item = PrincipalInfo.GetPrincipal(false, false);
            long subDomainID = item.SubDomainID;

            var arrayJson = context.GetValue("arrayBuffer", "");
            // The bytes arrive as a JSON object whose values are numbers and whose keys are
            // ignored; for example, {"0":1,"1":2} yields the bytes 1 and 2, in the order the keys
            // are enumerated.
            var dictionaryArray = arrayJson.ToObject<Dictionary<string, object>>();

            var arrayByteList = new List<byte>();

            foreach (var key in dictionaryArray.Keys)
            {
                // byte.Parse throws for any value that is non-numeric or outside 0–255, which
                // fails the whole request.
                arrayByteList.Add(byte.Parse(dictionaryArray[key].ToString()));
            }

            var fileName = context.GetValue("fileName", "");

            Stream memoryArray = new MemoryStream(arrayByteList.ToArray());
            var ext = Path.GetExtension(fileName);

            int check = 0;
            var valuesList = new List<ABLookupValue>();
            var cellValue = "";
            var errorMessage = "";

            foreach (var item1 in allowedFileExtensions)
            {
                if (ext == item1)
                {
                    check = 1;
                    break;
                }
            }
            // An extension not on the list skips all spreadsheet work and returns an empty Data
            // list with the unsupported-type message.
            if (check == 0)
            {
                errorMessage = Strings.UnSupportedFileType;
            }
            else
            {
                ExcelEngine excelEngine = new ExcelEngine();
                IApplication application = excelEngine.Excel;
                IWorkbook workbook = application.Workbooks.Open(memoryArray);
                IWorksheet worksheet = workbook.Worksheets[0];
                NPoco.Database db = ImportLogic.GetDB(false);

                // Existing values for the field are keyed by LookupID, but afterwards only their
                // LookupValue texts are used, as the duplicate list.
                var existingValues = db.Fetch<ABLookupValue>("SELECT * FROM ABLookupValues WHERE FieldID = @FieldID", new { FieldID = fieldID })
                    .ToDictionary(f => f.LookupID, f => f);

                var allValues = existingValues.Values.Select(v => v.LookupValue).ToList();

                Log.ServerLog.Debug("Getting data from Excel");

                // Using more than one column is rejected as an invalid format, so values are read
                // from a single column.
                if (worksheet.UsedRange.LastColumn > 1)
                {
                    errorMessage = Strings.UploadFailedInvalidFileFormat;
                }
                else
                {
                    for (int i = 1; i < worksheet.UsedRange.LastRow; i++)
                    {
                        cellValue = worksheet.Rows[i].Value;

                        var value = new ABLookupValue
                        {
                            LookupValue = cellValue,
                            GridValue = cellValue,
                            OriginalValue = cellValue,
                            FieldID = fieldID,
                            Enabled = true,
                            IsDefault = false
                        };

                        // Empty cells and values already in allValues, whether stored or seen
                        // earlier in the sheet, are skipped. Adding each accepted value drops
                        // later repeats, so rows "A", "B", "A" give two values.
                        if (!allValues.Contains(cellValue) && cellValue != "")
                        {
                            allValues.Add(cellValue);
                            valuesList.Add(value);
                        }
                    }
                    workbook.Close();
                    excelEngine.Dispose();
                }
            }
            var packageV2 = new { Data = valuesList, Message = errorMessage };
            var str = packageV2.ToJSON();
            context.Write(str);
        }
    }
}
