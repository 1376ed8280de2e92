/*
 * Int codes for a column's value type; the only one defined is Double, as 1.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public static class ColumnDataValueType
	{
		public const int Double = 1;
	}
}
