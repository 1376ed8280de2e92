/*
 * An enum with a single name, NotPublished, whose value is 0.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum DocStatusEnum
	{
		NotPublished,
	}
}
