namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum AccessRightEnum
	{
		ConfirmExecution,
		Inherited,
		Originate,
	}
}
