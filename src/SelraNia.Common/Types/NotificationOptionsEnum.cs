/*
 * Two notification flags that may be combined; None, 0, sets neither.
 */
namespace SelraNia.Common.Types
{
	[System.Flags]
	public enum NotificationOptionsEnum
	{
		None = 0,
		NotifyClosed = 1,
		NotifyClosedByOtherRecipient = 2,
	}
}
