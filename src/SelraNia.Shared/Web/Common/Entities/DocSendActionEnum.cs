/*
 * An enum with a single name, ClickedPublish, whose value is 0.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum DocSendActionEnum
	{
		ClickedPublish,
	}
}
