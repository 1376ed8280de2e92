/*
 * Three logout kinds, numbered 0 to 2 in declared order.
 */
namespace SelraNia.Common.Types
{
	public enum LogoutTypeEnum
	{
		Manual,
		Timeout,
		UserInitiated,
	}
}
