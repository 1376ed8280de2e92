using System;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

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

		/// <summary>The item's Flags value, which for a task holds both item flags (DocFlags) and its options (OptionsFlags: AllowReject, AllowForward, ...).</summary>
		public new TaskFlagsValue Flags
		{
			get { return base.Flags; }
			set { base.Flags = (DocFlags)value.Value; }
		}

		/// <summary>True when the current account sent the task.</summary>
		public bool IsOriginator
		{
			get { return From == CurrentAccountID; }
		}
	}
}
