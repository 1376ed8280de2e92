/*
 * Six archive choices, numbered 0 to 5 in declared order.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ArchiveEnum
	{
		Allways,
		Both,
		DontShowArchivedItems,
		Empty,
		None,
		ShowArchivedItemsOnly,
	}
}
