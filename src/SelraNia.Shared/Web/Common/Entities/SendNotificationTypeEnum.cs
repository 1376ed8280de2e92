/*
 * Ways to send a notification; Email, the only member, is 0.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum SendNotificationTypeEnum
	{
		Email,
	}
}
