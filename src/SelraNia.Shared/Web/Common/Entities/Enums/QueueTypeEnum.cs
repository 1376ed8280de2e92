/*
 * Five queue job kinds, coded 0 to 4 in the order listed.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum QueueTypeEnum
	{
		AddSubItemsToView,
		BindView,
		DuplicateView,
		SubItemsAutoInsertion,
		UpdateFieldInView,
	}
}
