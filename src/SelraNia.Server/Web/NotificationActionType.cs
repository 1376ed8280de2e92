namespace SelraNia.Server.Web
{
	/// <summary>
	/// The kind of action a notification (NotificationEventArgs) reports. The code carries it through without
	/// reading any particular value, so no names are declared yet.
	/// </summary>
	public enum NotificationActionType
	{
	}
}
