/*
 * Builds an Excel workbook of permission assignments for download, with one data sheet per
 * permission type and a hidden "Info" sheet that holds lookup lists. The lookup lists are written
 * first, each under a workbook-level name such as "FieldView" or "FieldPermissionsView". Next come
 * a styled header row per sheet and then the permission rows. Cells holding an entity, a
 * permission level or a process-manager flag get a drop-down list validation pointing at those
 * names. When ToError is false, the sheets also get 100 prefilled empty rows for new entries. The
 * workbook is saved into a MemoryStream that is returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syncfusion.XlsIO;
using SelraNia.Shared.Web.Common.Entities;
using Newtonsoft.Json;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Drawing;
using SelraNia.Common.Excel;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities.Views;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic {
    /// <summary>
    /// Each instance exports one data set. The constructor stores the data and mode, and
    /// CreateExcel produces the file.
    /// </summary>
    internal class PermissionExcelExport {

        /// <summary>
        /// Rows to export, keyed by permission type. Every key must also be a key of Tables,
        /// because rows look up Tables[key] and TypeName[key] without checking.
        /// </summary>
        private Dictionary<TypePermission, List<ExternalPermission>> PermissionData = new Dictionary<TypePermission, List<ExternalPermission>>();
        /// <summary>
        /// False drops rows whose PrincipalID is 1 or lower and appends blank entry rows. True
        /// exports every row as is and adds no blank rows.
        /// </summary>
        public bool ToError { get; set; }

        /// <summary>
        /// Used to truncate JSON before it goes into a cell, keeping it under Excel's
        /// 32,767-character cell limit.
        /// </summary>
        public readonly int MAX_CHAR_LENGTH = 32700;
        public readonly string NOT_FOR_EDIT = "NotForEdit";


        /// <summary>
        /// Maps each permission type to its level labels and their numeric codes. None is -1 and
        /// Manager is 1 for every type. Regular is 4 for View, Statistic and GlobalField, 0 for
        /// Solution and 2 for Template. Only View has Delegate (8). Each dictionary's codes are
        /// distinct, so a code maps back to exactly one label.
        /// </summary>
        public static Dictionary<TypePermission, Dictionary<string, int>> GetTableAccsessRight() {
            Dictionary<TypePermission, Dictionary<string, int>> tables = new Dictionary<TypePermission, Dictionary<string, int>>();
            Dictionary<string, int> globalRights = new Dictionary<string, int> {
                {
                    SelraNia.Server.Common.Resources.Strings.None, -1
                },
                {
                    SelraNia.Server.Common.Resources.Strings.Manager, 1
                },
                {
                    SelraNia.Server.Common.Resources.Strings.Regular, 4
                }
            };
            Dictionary<string, int> solutionsODataRights = new Dictionary<string, int> {
                {
                    SelraNia.Server.Common.Resources.Strings.None, -1
                },
                {
                    SelraNia.Server.Common.Resources.Strings.Manager, 1
                },
                {
                    SelraNia.Server.Common.Resources.Strings.Regular, 0
                }
            };
            Dictionary<string, int> templatesODataRights = new Dictionary<string, int> {
                {
                    SelraNia.Server.Common.Resources.Strings.None, -1
                },
                {
                    SelraNia.Server.Common.Resources.Strings.Manager, 1
                },
                {
                    SelraNia.Server.Common.Resources.Strings.Regular, 2
                }
            };
            Dictionary<string, int> viewsODataRights = new Dictionary<string, int> {
                {
                    SelraNia.Server.Common.Resources.Strings.None, -1
                },
                {
                    SelraNia.Server.Common.Resources.Strings.Manager, 1
                },
                {
                    SelraNia.Server.Common.Resources.Strings.Regular, 4
                },
                {
                    SelraNia.Server.Common.Resources.Strings.Delegate, 8
                }
            };

            // Statistic and GlobalField are given the same globalRights dictionary instance.
            tables.Add(TypePermission.View, viewsODataRights);
            tables.Add(TypePermission.Statistic, globalRights);
            tables.Add(TypePermission.Solution, solutionsODataRights);
            tables.Add(TypePermission.GlobalField, globalRights);
            tables.Add(TypePermission.Template, templatesODataRights);
            return tables;
        }

        /// <summary>
        /// Its keys decide which data sheets the workbook has and which lookup lists go on the Info
        /// sheet, even for types that have no rows in PermissionData.
        /// </summary>
        private Dictionary<TypePermission, Dictionary<string, int>> Tables = new Dictionary<TypePermission, Dictionary<string, int>>();
        /// <summary>
        /// Localized type label written into the "Type" column and into the Type cell of each blank
        /// row.
        /// </summary>
        private Dictionary<TypePermission, string> TypeName = new Dictionary<TypePermission, string>();
        public PermissionExcelExport(Dictionary<TypePermission, List<ExternalPermission>> data, bool toError) {
            Tables = GetTableAccsessRight();
            PermissionData = data;
            ToError = toError;
            TypeName.Add(TypePermission.View, SelraNia.Server.Common.Resources.Strings.View);
            TypeName.Add(TypePermission.GlobalField, SelraNia.Server.Common.Resources.Strings.GlobalField);
            TypeName.Add(TypePermission.Solution, SelraNia.Server.Common.Resources.Strings.Solutions);
            TypeName.Add(TypePermission.Statistic, SelraNia.Server.Common.Resources.Strings.Statistic);
            TypeName.Add(TypePermission.Template, SelraNia.Server.Common.Resources.Strings.Template);


        }

        /// <summary>
        /// The sheets are named after the Tables keys in enumeration order, followed by "Info". The
        /// Info sheet is written before the data sheets, so the named ranges used by the validation
        /// formulas already exist when those formulas are set. The engine is disposed before
        /// returning, so only the stream outlives this call.
        /// </summary>
        public MemoryStream CreateExcel(PrincipalItem principal, List<GridColumn> columns) {

            ExcelEngine excelEngine = new ExcelEngine();
            IApplication application = excelEngine.Excel;

            var listtables = Tables.Keys.Select(t => t.ToString()).ToList();
            listtables.Add("Info");
            string[] tablesWorkSheet = listtables.ToArray();


            IWorkbook workbook = null;
            workbook = application.Workbooks.Create(tablesWorkSheet);
            workbook.Version = ExcelVersion.Excel2007;

            // Only the exact culture string "he-IL" switches the workbook to right-to-left.
            if (principal.Lang == "he-IL")
                workbook.IsRightToLeft = true;

            //Write Info Data 
            WriteInfo(workbook, workbook.Worksheets["info"]);

            SetDataWorkbook(workbook, columns);
            MemoryStream wStream = new MemoryStream();
            workbook.SaveAs(wStream, ExcelSaveType.SaveAsXLS);
            workbook.Close();
            excelEngine.Dispose();

            return wStream;
        }

        /// <summary>
        /// Cuts the text at 32,700 characters when it is longer, so the stored JSON can end
        /// mid-value.
        /// </summary>
        private void writeJsonToColumn(IWorksheet infoSheet, int line, int column, string json) {
            if (json.Length > MAX_CHAR_LENGTH) {
                json = json.Substring(0, MAX_CHAR_LENGTH);
            }
            infoSheet.Range[line, column].Text = json;
        }

        /// <summary>
        /// Writes one lookup list in a column pair starting at row 1. The name goes in row 1 and
        /// the list's JSON in row 2. The display values start at row 3, with each ID in the next
        /// column. Example: column 3 with three items fills C3:C5 and D3:D5, defines FieldX as
        /// C3:C5 and FieldXTable as C3:D5, and leaves column at 5.
        /// </summary>
        private void AddInfoData(IWorkbook workbook, IWorksheet infoSheet, List<IDValue> listData, string fieldName, ref int line,
            ref int column) {
            // Every list starts again at the top row, so lists sit side by side and never stack
            // vertically.
            line = 1;

            infoSheet.Range[line, column].Text = fieldName;
            line += 1;
            writeJsonToColumn(infoSheet, line, column, JSONHelper.ToJSONReadOnly(listData, true));
            AddNameRange(workbook, "Field" + fieldName + "JSON", infoSheet.Range[line, column]);
            line += 1;

            foreach (var d in listData) {
                infoSheet.Range[line, column].Text = d.Value;

                infoSheet.Range[line, column + 1].Value = d.ID.ToString();
                line += 1;
            }

            // The ranges end at line - 1, the last row written by the loop.
            AddNameRange(workbook, "Field" + fieldName, infoSheet.Range[3, column, line - 1, column]);
            AddNameRange(workbook, "Field" + fieldName + "Table", infoSheet.Range[3, column, line - 1, column + 1]);

            // Advances two columns: one for the value and one for the ID.
            column += 1;
            column += 1;
        }

        private void SetDataWorkbook(IWorkbook workbook, List<GridColumn> columns) {

            SetColumnsDataToSheets(workbook, columns);
            SetRowsDataToSheets(workbook, columns);
        }

        /// <summary>
        /// The cell keeps the given text even if the validation fails. A failure is only logged, so
        /// the cell then has no drop-down.
        /// </summary>
        private void LookUpFormatter(IWorksheet sheet, IRange cell, string text, string dataRangeName, List<string> listValues) {

            cell.Text = text;
            try {
                var validation = cell.DataValidation;
                validation.ListOfValues = new string[] { "" };
                validation.IsPromptBoxVisible = true;
                validation.ShowPromptBox = true;
                // Points the drop-down at a workbook name, so the list contents come from the Info
                // sheet, not from the listValues argument.
                validation.FirstFormula = "=" + dataRangeName;
                validation.IsListInFormula = true;
            } catch (Exception) {
                Log.GetLog().Error("Failed inserting data validation to " + dataRangeName + " with text: " + text);
            }
        }

        /// <summary>
        /// Light grey fill and thin border used on all data cells and blank entry cells.
        /// </summary>
        private void SetCellStyle(IRange cell) {
            cell.CellStyle.Color = System.Drawing.Color.FromArgb(235, 235, 235);
            cell.BorderAround(ExcelLineStyle.Thin, System.Drawing.Color.LightGray);

        }

        /// <summary>
        /// Writes one row per permission from sheet row 2, below the header. Cell text comes from
        /// the permission serialized to JSON and read back as a string dictionary keyed by property
        /// name.
        /// </summary>
        private void SetRowsDataToSheets(IWorkbook workbook, List<GridColumn> columns) {

            List<string> trueFalse = new List<string>();
            trueFalse.Add(SelraNia.Server.Common.Resources.Strings.No);
            trueFalse.Add(SelraNia.Server.Common.Resources.Strings.Yes);

            foreach (var AllTable in PermissionData.Keys) {
                var sheet = workbook.Worksheets[AllTable.ToString()];
                var curTable = PermissionData[AllTable];

                // The filter applies only to the written rows. The entity list in tabels still
                // comes from the unfiltered data.
                if (!ToError) {
                    curTable = PermissionData[AllTable].Where(d => d.PrincipalID > 1).ToList();
                }

                var tabels = PermissionData[AllTable].Select(d => d.ID.ToString()).Distinct().ToList();
                var tableTabels = Tables[AllTable].Select(v => v.Value.ToString()).ToList();
                for (int curLine = 0; curLine < curTable.Count; curLine++) {
                    var tempExternal = JsonConvert.SerializeObject(curTable[curLine]);

                    Dictionary<string, string> tempRow = JsonConvert.DeserializeObject<Dictionary<string, string>>(tempExternal);

                    //add template columns 
                    List<GridColumn> ca = new List<GridColumn>();
                    ca.AddRange(columns);
                    // Adds and reorders the columns the same way as SetColumnsDataToSheets, so
                    // that values line up with headers. IsProcessManager is appended and Error is
                    // moved back to the end. Any change here has to be made there as well.
                    if (AllTable == TypePermission.Template) {
                        ca.Add(new GridColumn { id = "IsProcessManager", field = "IsProcessManager", name = Common.Resources.Strings.ProcessManager, width = 200 });

                        GridColumn errorColumn = columns.FirstOrDefault(c => c.id == "Error");
                        if (errorColumn != null) {
                            ca.Remove(errorColumn);
                            ca.Add(errorColumn);
                        }
                    }

                    for (int curCall = 0; curCall < ca.Count; curCall++) {
                        // Every column id must be a property name of the serialized permission, or
                        // the dictionary lookup throws KeyNotFoundException.
                        var curText = tempRow[ca[curCall].id];
                        var cell = sheet[curLine + 2, curCall + 1];
                        SetCellStyle(cell);

                        switch (ca[curCall].id) {
                            // Shows "Name (ID)", for example "Sales (12)", which matches the entry
                            // text that WriteInfo puts in the FieldX list.
                            case "ID":
                                curText = tempRow["Name"] + " (" + tempRow["ID"] + ")";
                                LookUpFormatter(sheet, cell, curText, "Field" + AllTable.ToString(), tabels);
                                continue;
                            case "Permission":
                                // Converts the stored code into its label, e.g. "4" on View
                                // becomes Regular. An empty value or a code not in the type's
                                // table also shows as Regular. A non-empty value must parse as an
                                // integer.
                                if (string.IsNullOrEmpty(curText) || !Tables[AllTable].ContainsValue(Convert.ToInt32(curText))) {
                                    curText = Common.Resources.Strings.Regular;
                                } else {
                                    curText = Tables[AllTable].FirstOrDefault(f => f.Value == Convert.ToInt32(curText)).Key;
                                }
                                LookUpFormatter(sheet, cell, curText, "FieldPermissions" +
                                    AllTable.ToString(), tableTabels);
                                continue;
                            case "Type":
                                cell.Text = TypeName[AllTable];
                                continue;
                            case "IsProcessManager":
                                List<string> boolVales = new List<string>();
                                boolVales.Add(Common.Resources.Strings.Yes);
                                boolVales.Add(Common.Resources.Strings.No);
                                // Only the exact string "false" becomes No. Any other value,
                                // including an empty one, becomes Yes.
                                curText = curText == "false" ? Common.Resources.Strings.No : Common.Resources.Strings.Yes;

                                LookUpFormatter(sheet, cell, curText,
                                "FieldIsProcessManager", boolVales);
                                continue;

                        }

                        // The cases above all continue, so this generic write only runs for
                        // columns with no special handling.
                        cell.Text = curText ?? "";
                    }
                }


                // Adds 100 entry rows right after the last data row. They use fixed sheet columns
                // whatever the columns list holds: 1 is the type label, 2 is an entity drop-down
                // set to "None (-1)", 5 is a permission drop-down set to None, and for Template 6
                // is a process-manager drop-down set to No.
                if (!ToError) {

                    for (int i = 0; i < 100; i++) {
                        int templateCol = 5;
                        var cell = sheet[i + 2 + curTable.Count, 2];
                        string temptext = Common.Resources.Strings.None + " (" + (-1).ToString() + ")";
                        LookUpFormatter(sheet, cell, temptext, "Field" + AllTable.ToString(), tabels);

                        cell = sheet[i + 2 + curTable.Count, 1];
                        temptext = TypeName[AllTable];
                        cell.Text = temptext;


                        var cell2 = sheet[i + 2 + curTable.Count, 5];
                        temptext = Common.Resources.Strings.None;
                        LookUpFormatter(sheet, cell2, temptext, "FieldPermissions" + AllTable.ToString(),
                            tableTabels);
                        if (AllTable == TypePermission.Template) {
                            var cell3 = sheet[i + 2 + curTable.Count, 6];
                            temptext = Common.Resources.Strings.No;
                            LookUpFormatter(sheet, cell3, temptext, "FieldIsProcessManager",
                           trueFalse);
                            templateCol = 6;
                        }

                        // Styles columns 1 to 5, or 1 to 6 for Template, across the whole row,
                        // including columns 3 and 4 that get no value.
                        for (int j = 0; j < templateCol; j++)
                            SetCellStyle(sheet[i + 2 + curTable.Count, 1 + j]);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the bold, centered, blue header row with white text, in row 1 of each data sheet.
        /// </summary>
        private void SetColumnsDataToSheets(IWorkbook workbook, List<GridColumn> columns) {

            foreach (var t in PermissionData.Keys) {
                var sheet = workbook.Worksheets[t.ToString()];

                List<GridColumn> gridColumns = new List<GridColumn>();
                gridColumns.AddRange(columns);
                if (t == TypePermission.Template) {
                    gridColumns.Add(new GridColumn { id = "IsProcessManager", field = "IsProcessManager", name = Common.Resources.Strings.ProcessManager, width = 200 });

                    GridColumn errorColumn = columns.FirstOrDefault(c => c.id == "Error");
                    if (errorColumn != null) {
                        gridColumns.Remove(errorColumn);
                        gridColumns.Add(errorColumn);
                    }
                }

                for (int i = 0; i < gridColumns.Count; i++) {
                    var column = gridColumns[i];

                    IRange cell = sheet[1, i + 1];
                    cell.CellStyle.Font.Bold = true;
                    cell.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    cell.CellStyle.Color = Color.FromArgb(8, 78, 134);
                    cell.CellStyle.Font.Color = ExcelKnownColors.White;
                    double width = 0;

                    width = column.width;

                    // Converts the grid width in pixels into Excel character units, with 15 as the
                    // minimum. A width of 200 becomes 200 / 7.5 + 3 ≈ 29.7, while 60 becomes 11
                    // and is raised to 15. Zero or negative widths also become 15.
                    if (width > 0) {
                        width = (width / 7.5) + 3;
                    }

                    width = width > 15 ? width : 15;
                    cell.ColumnWidth = width;
                    cell.Text = column.name;
                    cell.WrapText = true;
                }
            }
        }

        /// <summary>
        /// Fills the Info sheet with a ReportInfo JSON in A1 and, from column 3 onward, the lookup
        /// lists for each Tables entry. A type only gets an entity list when it has rows. It always
        /// gets a permission-level list, and Template also gets the Yes/No list. The sheet is then
        /// hidden.
        /// </summary>
        private void WriteInfo(IWorkbook workbook, IWorksheet infoSheet) {

            var line = 1;
            var column = 3;
            ReportInfo info = new ReportInfo();
            info.ExportType = ReportExportType.Screen;
            info.PrincipalID = -1;
            info.DateFormat = "dd/MM/yyyy HH:mm";
            infoSheet[1, 1].Text = JSONHelper.ToJSONReadOnly(info, true);

            if (infoSheet != null) {


                foreach (var table in Tables) {
                    var tabelsName = table.Key.ToString();
                    if (PermissionData.ContainsKey(table.Key)) {

                        var tabels = PermissionData[table.Key].Select(d => d.ID).Distinct();
                        // Labels each distinct ID with the Name of its first row, as "Name (ID)".
                        // A "None (-1)" entry is appended, so the list is never empty and the
                        // blank rows' default is a valid choice.
                        var temp_tabs = tabels.Select(d => new IDValue() { ID = d, Value = PermissionData[table.Key].First(d1 => d1.ID == d).Name + " (" + d + ")" }).ToList();
                        temp_tabs.Add(new IDValue() { ID = -1, Value = SelraNia.Server.Common.Resources.Strings.None + " (" + (-1).ToString() + ")" });
                        AddInfoData(workbook, infoSheet, temp_tabs, tabelsName, ref line, ref column);
                    }

                    var data = new List<IDValue>();
                    // Lists each permission-level label with its code. The name becomes
                    // "FieldPermissions" plus the type, which is the name the Permission cells
                    // validate against.
                    data = table.Value.Select(v => new IDValue() { ID = v.Value, Value = v.Key }).ToList();


                    AddInfoData(workbook, infoSheet, data, "Permissions" + tabelsName, ref line, ref column);

                    // Writes "FieldIsProcessManager" once, since only the Template type adds it.
                    // Both the Template rows and the blank rows use this list.
                    if (table.Key == TypePermission.Template) {
                        List<IDValue> boolValues = new List<IDValue> {
                         new IDValue(0, Common.Resources.Strings.No),
                         new IDValue(1, Common.Resources.Strings.Yes)};
                        AddInfoData(workbook, infoSheet, boolValues, "IsProcessManager", ref line, ref column);
                    }

                    infoSheet.Visibility = WorksheetVisibility.Hidden;
                }

            }
        }
        /// <summary>
        /// Reuses an existing workbook name or creates it, then points it at the given range. A
        /// second call with the same name moves the name to the newer range.
        /// </summary>
        private void AddNameRange(IWorkbook workbook, string name, IRange range) {
            IName nameRange = null;
            if (workbook.Names.Contains(name)) {
                nameRange = workbook.Names[name];
            }

            if (nameRange == null) {
                nameRange = workbook.Names.Add(name);
            }

            nameRange.RefersToRange = range;
        }




    }
}
