/*
 * An enum with a single name, Embedded, whose value is 0.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum DocumentPublishType
	{
		Embedded,
	}
}
