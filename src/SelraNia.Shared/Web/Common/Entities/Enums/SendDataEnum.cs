/*
 * Four ways to name a user, coded 0 to 3 as listed.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum SendDataEnum
	{
		UserAccountName,
		UserLogin,
		UserMail,
		UserName,
	}
}
