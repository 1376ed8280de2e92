using System;

namespace SelraNia.Common.Types
{
	/// <summary>
	/// A task's Flags value. Its bits are read both as item flags (DocFlags: RequireComplete, ...) and as the task's
	/// options (OptionsFlags: AllowReject, AllowForward, ...): masking with either gives the bits as a number,
	/// so "(task.Flags &amp; DocFlags.RequireComplete) != 0" and "(task.Flags &amp; OptionsFlags.AllowReject) &gt; 0" both hold.
	/// </summary>
	[Serializable]
	public struct TaskFlagsValue : IEquatable<TaskFlagsValue>
	{
		private readonly long bits;

		public TaskFlagsValue(long bits)
		{
			this.bits = bits;
		}

		public long Value
		{
			get { return bits; }
		}

		public static long operator &(TaskFlagsValue flags, DocFlags mask)
		{
			return flags.bits & Convert.ToInt64(mask);
		}

		public static long operator &(TaskFlagsValue flags, OptionsFlags mask)
		{
			return flags.bits & Convert.ToInt64(mask);
		}

		/// <summary>Masking with any other flags enum of the task (TaskFlagsEnum, ...).</summary>
		public static long operator &(TaskFlagsValue flags, Enum mask)
		{
			return mask == null ? 0 : flags.bits & Convert.ToInt64(mask);
		}

		public static explicit operator int(TaskFlagsValue flags)
		{
			return (int)flags.bits;
		}

		public static explicit operator long(TaskFlagsValue flags)
		{
			return flags.bits;
		}

		public static implicit operator DocFlags(TaskFlagsValue flags)
		{
			return (DocFlags)flags.bits;
		}

		public static implicit operator OptionsFlags(TaskFlagsValue flags)
		{
			return (OptionsFlags)flags.bits;
		}

		public static implicit operator TaskFlagsValue(DocFlags flags)
		{
			return new TaskFlagsValue(Convert.ToInt64(flags));
		}

		public static implicit operator TaskFlagsValue(OptionsFlags flags)
		{
			return new TaskFlagsValue(Convert.ToInt64(flags));
		}

		public bool Equals(TaskFlagsValue other)
		{
			return bits == other.bits;
		}

		public override bool Equals(object obj)
		{
			return obj is TaskFlagsValue && Equals((TaskFlagsValue)obj);
		}

		public override int GetHashCode()
		{
			return bits.GetHashCode();
		}

		public override string ToString()
		{
			return bits.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
