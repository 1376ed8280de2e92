namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ErrorEnum
	{
		Exists,
		MoreThenOne,
		None,
	}
}
