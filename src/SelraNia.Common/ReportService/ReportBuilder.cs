/*
 * Turns a report definition and a list of items into a grid of ReportCell rows. GetInstance always
 * returns the private ItemsReport. Its Generate reads the field definitions from the definition's
 * "ReportFields" table, optionally emits a header row, then emits one row per item and keeps the
 * result in Cells. Each cell is built by FieldCell, which sends system fields to SystemFieldCell
 * and resolves custom fields from the item's custom-field list; Format turns values into text in
 * the current culture.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;

namespace SelraNia.Common.ReportService
{
    /// <summary>Creates the report that lays out the fields of a report definition over items.</summary>
    public static class ReportBuilder
    {
        public static IReport GetInstance(LayoutType layout, long accountID, string principalName, ReportOptions options)
        {
            return new ItemsReport(layout, accountID, principalName, options);
        }

        /// <summary>A field of the report definition (a row of its ReportFields table).</summary>
        private class FieldDefinition
        {
            public long FieldID;
            public string Name;
            public bool IsCustomField;
            public int Width;
        }

        private class ItemsReport : IReport
        {
            /// <summary>
            /// This is the count of fixed leading cells (ID, ParentID, Status) in the
            /// PlainHTMLCells layout. It is also the index at which field definitions start in that
            /// layout, so the first three definitions produce no cells, and a list of three or
            /// fewer definitions yields only the fixed cells.
            /// </summary>
            private const int PlainPrefixCells = 3;

            private readonly long m_accountID;
            private readonly string m_principalName;
            private readonly ReportOptions m_options;
            /// <summary>
            /// Starts empty so that Cells is not null before the first Generate.
            /// </summary>
            private ReportCell[][] m_cells = new ReportCell[0][];

            public ItemsReport(LayoutType layout, long accountID, string principalName, ReportOptions options)
            {
                Layout = layout;
                m_accountID = accountID;
                m_principalName = principalName;
                m_options = options;
            }

            public LayoutType Layout { get; private set; }

            public bool IncludeHeaderCells { get; set; }

            public ReportCell[][] Cells
            {
                get { return m_cells; }
            }

            /// <summary>
            /// Returns true whenever it does not throw. m_cells is replaced only after every row is
            /// built, so an exception while building a row leaves the previous report in Cells.
            /// </summary>
            public bool Generate(ReportDataSet specification, Doc[] items)
            {
                if (specification == null)
                {
                    throw new ArgumentNullException("specification");
                }

                List<FieldDefinition> fields = ReadFields(specification);
                var rows = new List<ReportCell[]>();

                if (IncludeHeaderCells)
                {
                    rows.Add(HeaderRow(fields));
                }

                if (items != null)
                {
                    foreach (Doc doc in items)
                    {
                        if (doc == null)
                        {
                            continue;
                        }

                        // Items in the recycle folder are dropped only when the
                        // ExcludeDeletedItems flag is set in the options.
                        if ((m_options & ReportOptions.ExcludeDeletedItems) == ReportOptions.ExcludeDeletedItems && doc.IsInRecycleFolder)
                        {
                            continue;
                        }

                        rows.Add(ItemRow(doc, fields));
                    }
                }

                m_cells = rows.ToArray();
                return true;
            }

            private ReportCell[] HeaderRow(List<FieldDefinition> fields)
            {
                var cells = new List<ReportCell>();
                int first = 0;
                if (Layout == LayoutType.PlainHTMLCells)
                {
                    // The fixed header cells have width 0, and their titles match the Name of the
                    // fixed cells in ItemRow.
                    cells.Add(Header("ID", 0));
                    cells.Add(Header("ParentID", 0));
                    cells.Add(Header(ReportFieldID.Status.ToString(), 0));
                    first = PlainPrefixCells;
                }

                for (int i = first; i < fields.Count; i++)
                {
                    cells.Add(Header(fields[i].Name, fields[i].Width));
                }

                return cells.ToArray();
            }

            private static ReportCell Header(string name, int width)
            {
                return new ReportCell { Name = name, DisplayValue = name, RawValues = new object[] { name }, DataType = CellDataType.Header, Width = width };
            }

            private ReportCell[] ItemRow(Doc doc, List<FieldDefinition> fields)
            {
                var cells = new List<ReportCell>();
                int first = 0;

                if (Layout == LayoutType.PlainHTMLCells)
                {
                    // The ID is written with the invariant culture, whereas system-field counts
                    // elsewhere use the current culture.
                    cells.Add(Cell("ID", 0, 0, doc.EntityID.ToString(CultureInfo.InvariantCulture), new object[] { doc.EntityID }, CellDataType.Number));
                    long[] parents = doc.ParentDocIDs ?? new long[0];
                    // Parent IDs 5 and 9 give the text "5,9" and the raw values 5 and 9; no
                    // parents give an empty text and an empty raw array.
                    cells.Add(Cell("ParentID", 0, 0, JoinIDs(parents), ToObjects(parents), CellDataType.String));
                    // Only the Status cell carries a field ID; ID and ParentID use 0.
                    cells.Add(Cell(ReportFieldID.Status.ToString(), (long)ReportFieldID.Status, 0, doc.Status.ToString(), new object[] { doc.Status }, CellDataType.String));
                    first = PlainPrefixCells;
                }

                for (int i = first; i < fields.Count; i++)
                {
                    cells.Add(FieldCell(doc, fields[i]));
                }

                return cells.ToArray();
            }

            private ReportCell FieldCell(Doc doc, FieldDefinition field)
            {
                // The IsCustomField flag wins: a field marked custom never takes the system path,
                // even if its ID is a system one.
                if (!field.IsCustomField && ReportHelper.IsSystemField(field.FieldID))
                {
                    return SystemFieldCell(doc, field);
                }

                // A non-positive FieldID (a missing one is read as -1) falls back to the name.
                // "F17" or "17" gives 17 and "Cost" gives 0, and an ID of 0 finds no value.
                long customFieldID = field.FieldID > 0 ? field.FieldID : ParseCustomFieldID(field.Name);
                DocCustomField value = null;
                if (customFieldID > 0 && doc.DocCustomFields != null)
                {
                    // An entry with PrincipalID 0 is preferred; otherwise the first entry in the
                    // list with that field ID is used.
                    value = doc.DocCustomFields.Find(cf => cf.FieldID == customFieldID && cf.PrincipalID == 0)
                        ?? doc.DocCustomFields.Find(cf => cf.FieldID == customFieldID);
                }

                if (value == null || value.IsNullValue)
                {
                    // A missing or null value gives an empty text with no raw values, typed
                    // String.
                    return Cell(field.Name, customFieldID, field.Width, string.Empty, new object[0], CellDataType.String);
                }

                object raw = value.Value;
                // The cell is typed by the value's runtime type, so other numeric types such as
                // short or byte fall to String.
                CellDataType type = raw is DateTime ? CellDataType.DateTime
                    : raw is bool ? CellDataType.Boolean
                    : (raw is long || raw is int || raw is float || raw is double || raw is decimal) ? CellDataType.Number
                    : CellDataType.String;
                return Cell(field.Name, customFieldID, field.Width, Format(raw), new object[] { raw }, type);
            }

            private ReportCell SystemFieldCell(Doc doc, FieldDefinition field)
            {
                var id = (ReportFieldID)(int)field.FieldID;
                switch (id)
                {
                    case ReportFieldID.Subject:
                        return Cell(field, doc.Subject, doc.Subject, CellDataType.String);
                    case ReportFieldID.Status:
                        return Cell(field, doc.Status.ToString(), doc.Status, CellDataType.String);
                    case ReportFieldID.ModifiedOn:
                        return DateCell(field, doc.ModifiedOn);
                    case ReportFieldID.StartDate:
                        return DateCell(field, doc.StartDate);
                    case ReportFieldID.Priority:
                        return Cell(field, doc.Priority.ToString(), doc.Priority, CellDataType.String);
                    case ReportFieldID.Type:
                        return Cell(field, doc.DocType.ToString(), doc.DocType, CellDataType.String);
                    case ReportFieldID.Numbering:
                        return Cell(field, doc.Reference, doc.Reference, CellDataType.String);
                    case ReportFieldID.Attachments:
                        return Cell(field, doc.AttachmentCount.ToString(CultureInfo.CurrentCulture), doc.AttachmentCount, CellDataType.Number);
                    case ReportFieldID.SubActionsCount:
                        long[] children = doc.ChildDocIDs ?? new long[0];
                        // The text is the number of child items, while the raw values are the
                        // child IDs themselves. For example, children 4 and 7 give "2" and the raw
                        // values 4 and 7.
                        return Cell(field.Name, field.FieldID, field.Width, children.Length.ToString(CultureInfo.CurrentCulture), ToObjects(children), CellDataType.Number);
                    case ReportFieldID.Response:
                        List<Activity> activities = doc.Activities;
                        // Only the last activity's description is shown; a null or empty activity
                        // list gives an empty text.
                        string last = activities != null && activities.Count > 0 ? activities[activities.Count - 1].Description : string.Empty;
                        return Cell(field, last, last, CellDataType.String);
                    default:
                        // Letters, EpisodeNumber, Cost, Category: columns of the item's row of the same name
                        object value = ItemColumn(doc, id.ToString());
                        return Cell(field, Format(value), value, value is DateTime ? CellDataType.DateTime : CellDataType.String);
                }
            }

            private ReportCell Cell(FieldDefinition field, string display, object raw, CellDataType type)
            {
                // A null text becomes empty, but a null raw value is kept as a one-element array
                // holding null.
                return Cell(field.Name, field.FieldID, field.Width, display ?? string.Empty, new object[] { raw }, type);
            }

            private ReportCell DateCell(FieldDefinition field, DateTime date)
            {
                // The placeholder NULL_DATE shows as empty text, yet the raw value still holds it,
                // so consumers of RawValues see the placeholder date.
                bool empty = date == Entity.NULL_DATE;
                return Cell(field.Name, field.FieldID, field.Width, empty ? string.Empty : Format(date), new object[] { date }, CellDataType.DateTime);
            }

            private static ReportCell Cell(string name, long fieldID, int width, string display, object[] raw, CellDataType type)
            {
                return new ReportCell { Name = name, FieldID = fieldID, Width = width, DisplayValue = display, RawValues = raw, DataType = type };
            }

            /// <summary>
            /// Only the first row of the first table of the item's data set is read.
            /// </summary>
            private static object ItemColumn(Doc doc, string column)
            {
                DataSet data = doc.Data;
                if (data == null || data.Tables.Count == 0)
                {
                    return null;
                }

                DataTable table = data.Tables[0];
                if (table.Rows.Count == 0 || !table.Columns.Contains(column) || table.Rows[0].IsNull(column))
                {
                    return null;
                }

                return table.Rows[0][column];
            }

            private static List<FieldDefinition> ReadFields(ReportDataSet specification)
            {
                var fields = new List<FieldDefinition>();
                // Without a ReportFields table there are no fields, so rows then hold only the
                // fixed cells or nothing, depending on the layout.
                DataTable table = specification.Tables.Contains("ReportFields") ? specification.Tables["ReportFields"] : null;
                if (table == null)
                {
                    return fields;
                }

                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    // Each property is read by column name first, else by position: FieldID from
                    // column 0, Name from 1 and IsCustomField from 2. Width has no position and
                    // defaults to 0, and FieldID defaults to -1.
                    fields.Add(new FieldDefinition
                    {
                        FieldID = ToLong(Value(row, "FieldID", 0), -1),
                        Name = Convert.ToString(Value(row, "Name", 1), CultureInfo.InvariantCulture) ?? string.Empty,
                        IsCustomField = ToBool(Value(row, "IsCustomField", 2)),
                        Width = (int)ToLong(Value(row, "Width", -1), 0)
                    });
                }

                return fields;
            }

            /// <summary>
            /// A DBNull value is returned as null, so callers only need to handle null.
            /// </summary>
            private static object Value(DataRow row, string column, int index)
            {
                DataColumnCollection columns = row.Table.Columns;
                if (columns.Contains(column))
                {
                    return row.IsNull(column) ? null : row[column];
                }

                if (index >= 0 && index < columns.Count)
                {
                    return row.IsNull(index) ? null : row[index];
                }

                return null;
            }

            private static long ToLong(object value, long defaultValue)
            {
                long result;
                // The value goes through its invariant text, so 12 or "12" gives 12, while 12.5
                // fails to parse and gives the default.
                return value != null && long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)
                    ? result : defaultValue;
            }

            private static bool ToBool(object value)
            {
                bool result;
                // Only a real bool, or the text "true" in any case, gives true; 1 or "1" gives
                // false.
                return value is bool ? (bool)value : value != null && bool.TryParse(value.ToString(), out result) && result;
            }

            private static long ParseCustomFieldID(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return 0;
                }

                // One leading F or f is stripped before parsing; any other text that is not an
                // integer gives 0.
                string digits = name.StartsWith("F", StringComparison.OrdinalIgnoreCase) ? name.Substring(1) : name;
                long id;
                return long.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : 0;
            }

            private static string Format(object value)
            {
                if (value == null)
                {
                    return string.Empty;
                }

                if (value is DateTime)
                {
                    // Dates use the "g" pattern (short date and short time) in the current
                    // culture.
                    return ((DateTime)value).ToString("g", CultureInfo.CurrentCulture);
                }

                return Convert.ToString(value, CultureInfo.CurrentCulture);
            }

            private static string JoinIDs(long[] ids)
            {
                return string.Join(",", Array.ConvertAll(ids, i => i.ToString(CultureInfo.InvariantCulture)));
            }

            private static object[] ToObjects(long[] ids)
            {
                return Array.ConvertAll(ids, i => (object)i);
            }
        }
    }
}
