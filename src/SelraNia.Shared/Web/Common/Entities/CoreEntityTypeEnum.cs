/*
 * Names two kinds of core entity, with default values PendingFolder 0 and Archive 1.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum CoreEntityTypeEnum
	{
		PendingFolder,
		Archive,
	}
}
