namespace SelraNia.Common.Entities
{
	/// <summary>The content of an attachment and its hash, as DocCommands.GetAttachmentData reads them.</summary>
	public class AttachmentData
	{
		public byte[] Data { get; set; }
		public byte[] Hash { get; set; }
	}
}
