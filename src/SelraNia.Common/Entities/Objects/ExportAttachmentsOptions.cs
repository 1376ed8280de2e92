namespace SelraNia.Common.Entities.Objects
{
	/// <summary>Where and how attachments are exported (admin settings).</summary>
	public class ExportAttachmentsOptions
	{
		public string ExportPathUrl { get; set; }
		public string ExportFieldIds { get; set; }
		public string ExportValue { get; set; }
	}
}
