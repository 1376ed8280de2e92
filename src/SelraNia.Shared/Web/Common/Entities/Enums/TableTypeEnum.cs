/*
 * Nine table kinds, coded 0 to 8 in the order listed.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum TableTypeEnum
	{
		Custom,
		Docs,
		DocsTable,
		Grid,
		Managers,
		StructureTable,
		SubDocs,
		Templates,
		Users,
	}
}
