namespace SelraNia.Common.Types
{
	/// <summary>
	/// Custom field ids with a meaning of their own (Reminder.CustomFieldId, as an int): ReminderAllColumnHeader marks the
	/// reminder set for all the item's reminder columns; below 0, so that it is no field's id.
	/// </summary>
	public enum CustomFieldTypeEnum
	{
		/// <summary>
		/// The enum has no 0 member, so default(CustomFieldTypeEnum) names no member.
		/// </summary>
		ReminderAllColumnHeader = -1,
	}
}
