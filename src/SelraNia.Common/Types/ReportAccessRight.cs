/*
 * Report access levels stored as 0, 1 and 2.
 */
namespace SelraNia.Common.Types
{
	public enum ReportAccessRight
	{
		None = 0,
		Read = 1,
		Administrator = 2,
	}
}
