namespace SelraNia.Common.Excel
{
    /// <summary>One column of an exported Excel report as its info sheet describes it (field ID or name, data type, ...).</summary>
    public class ExcelField
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public bool Required { get; set; }

        public string Extra { get; set; }
    }
}
