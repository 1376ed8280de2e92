/*
 * A serializable mail file; BinaryData reads and writes Data, so both always hold the same array.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>A file sent with a mail (AlertDetails.Attachments).</summary>
	[Serializable]
	public class AttachmentDetails
	{
		public AttachmentDetails()
		{
		}

		/// <summary>
		/// Leaves AttachID and AttachType at their defaults.
		/// </summary>
		public AttachmentDetails(string name, byte[] data)
		{
			Name = name;
			Data = data;
		}

		public long AttachID { get; set; }
		public string Name { get; set; }
		public byte[] Data { get; set; }
		public AttachmentTypeEnum AttachType { get; set; }

		public byte[] BinaryData
		{
			get { return Data; }
			set { Data = value; }
		}
	}
}
