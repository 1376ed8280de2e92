/*
 * Column kinds; Integer is the only member, so its value is zero.
 */
namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public enum ColumnType
	{
		Integer,
	}
}
