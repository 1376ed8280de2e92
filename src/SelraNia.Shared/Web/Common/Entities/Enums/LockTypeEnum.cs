/*
 * Lock type codes as int constants; only Disabled, which is 0, is defined.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public static class LockTypeEnum
	{
		public const int Disabled = 0;
	}
}
