using System;

namespace SelraNia.Common.Types
{
	/// <summary>A reminder on a document: the user's own (CustomFieldId 0) or one set off by a date field.</summary>
	[Serializable]
	public class Reminder
	{
		public Reminder()
		{
			Active = true;
		}

		public long DocID { get; set; }
		public long UserID { get; set; }
		public long AccountID { get; set; }
		/// <summary>The date field the reminder follows; 0 for a plain reminder.</summary>
		public int CustomFieldId { get; set; }
		public DateTime? ReminderDate { get; set; }
		public bool Active { get; set; }
	}
}
