/*
 * Task flags; CanModifyCC, the only member, has the value 0.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum TaskFlagsEnum
	{
		CanModifyCC,
	}
}
