using System;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>A task item.</summary>
	public class Task : Doc
	{
		public Task(DocDataSet data) : base(data)
		{
		}

		public DateTime DueDate { get { return Get("DueDate", NULL_DATE); } set { Set("DueDate", value); } }
		public DateTime OriginalDueDate { get { return Get("OriginalDueDate", DueDate); } set { Set("OriginalDueDate", value); } }
		public bool Routed { get { return Get("Routed", false); } set { Set("Routed", value); } }

		/// <summary>True when the current account sent the task.</summary>
		public bool IsOriginator
		{
			get { return From == CurrentAccountID; }
		}
	}
}
