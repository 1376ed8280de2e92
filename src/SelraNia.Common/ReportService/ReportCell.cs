namespace SelraNia.Common.ReportService
{
    /// <summary>One cell of a generated report: the field it shows, its text and the values behind it.</summary>
    public class ReportCell
    {
        public string Name { get; set; }

        public long FieldID { get; set; }

        public string DisplayValue { get; set; }

        /// <summary>The values behind the text, as an object[] (one value, or one per item for lists).</summary>
        public object RawValues { get; set; }

        public CellDataType DataType { get; set; }

        /// <summary>The column width the report definition asks for; 0: automatic.</summary>
        public int Width { get; set; }

        public override string ToString()
        {
            return DisplayValue;
        }
    }
}
