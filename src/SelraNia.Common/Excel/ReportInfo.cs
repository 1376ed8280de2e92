using System.Collections.Generic;

namespace SelraNia.Common.Excel
{
    /// <summary>
    /// What an exported Excel report says about itself, as JSON in its hidden info sheet: who exported it,
    /// why, its date format and columns, and the size of the data, so that an uploaded copy can be read back.
    /// </summary>
    public class ReportInfo
    {
        public ReportInfo()
        {
            Columns = new List<ExcelField>();
        }

        public long PrincipalID { get; set; }

        public long DelegateID { get; set; }

        public ReportExportType ExportType { get; set; }

        public bool UseDateTime { get; set; }

        public string DateFormat { get; set; }

        public int NumberOfNewLines { get; set; }

        public bool ImportTextFormatting { get; set; }

        public List<ExcelField> Columns { get; set; }

        public long Rows { get; set; }

        public long Cols { get; set; }
    }
}
