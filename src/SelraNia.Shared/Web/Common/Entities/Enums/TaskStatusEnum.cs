/*
 * Draft is 0 here, unlike ItemStatus.Draft, which is 11.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum TaskStatusEnum
	{
		Draft,
		Retraction,
	}
}
