/*
 * One member, ItemQuickDoc, which takes the value 0.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DocTypeOchEnum
	{
		ItemQuickDoc,
	}
}
