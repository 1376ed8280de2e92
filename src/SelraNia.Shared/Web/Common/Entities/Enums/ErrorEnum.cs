/*
 * Outcome codes: None is 0, Exists is 1, MoreThenOne is 2.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ErrorEnum
	{
		None,
		Exists,
		MoreThenOne,
	}
}
