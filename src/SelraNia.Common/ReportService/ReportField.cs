namespace SelraNia.Common.ReportService
{
    /// <summary>A field a report shows (a system field of ReportFieldID, or a custom field).</summary>
    public class ReportField
    {
        public long ID { get; set; }

        public string Name { get; set; }

        public bool IsCustomField { get; set; }

        public bool IsLink { get; set; }
    }
}
