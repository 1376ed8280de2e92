namespace SelraNia.Server.Logic
{
	/// <summary>Which of a principal's default reminder offsets DocFactoryActions.GetDefaultReminderDate applies.</summary>
	public enum DefaultReminderType
	{
		PrivateReminderTaskCreatedByMe,
		PrivateReminderTaskIRecieve,
		PublicReminderTaskCreatedByMe
	}
}
