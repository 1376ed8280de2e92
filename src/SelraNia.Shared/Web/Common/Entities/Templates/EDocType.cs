/*
 * Enum with one member, Task, whose value is zero.
 */
namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public enum EDocType
	{
		Task,
	}
}
