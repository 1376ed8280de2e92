/*
 * Nested enums: DataType with names numbered 0 to 6, and Usage holding only Hidden.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public static class EnumHelper
	{
		public enum DataType
		{
			TEXT,
			INT,
			DATE,
			BOOLEAN,
			LINK,
			SINGLE_SELECT,
			MULTI_SELECT,
		}

		public enum Usage
		{
			Hidden,
		}
	}
}
