namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum AccessRightEnum
	{
		// ABDocRights.AccessRight: 1 sender, 2 TO. Inherited keeps its value: no stored value is known for it.
		ConfirmExecution = 2,
		/// <summary>
		/// Inherited and Originate are both 1, and ToString of 1 may give either name.
		/// </summary>
		Inherited = 1,
		Originate = 1,
	}
}
