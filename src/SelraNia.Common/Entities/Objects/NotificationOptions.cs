/*
 * Plain data holder for a user's two notification option values and an e-mail address.
 */
namespace SelraNia.Common.Entities.Objects
{
	/// <summary>A user's e-mail notification options (GetUserNotificationOptions).</summary>
	public class NotificationOptions
	{
		public int EmailNotificationOptions { get; set; }
		public int DocumentsEmailNotificationOptions { get; set; }
		public string EmailAddress { get; set; }
	}
}
