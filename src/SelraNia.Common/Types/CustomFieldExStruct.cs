using System;

namespace SelraNia.Common.Types
{
	/// <summary>A custom field value together with the document it belongs to.</summary>
	[Serializable]
	public class CustomFieldExStruct : CustomFieldStruct
	{
		public long ID { get; set; }
		public string Subject { get; set; }
		public long PrincipalID { get; set; }
		public int DocType { get; set; }
		public string CalendarReference { get; set; }
		public DateTime ScheduledTo { get; set; }
	}
}
