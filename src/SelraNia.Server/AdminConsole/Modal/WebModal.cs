namespace SelraNia.Server.AdminConsole.Modal
{
	/// <summary>
	/// The admin console's entry to its logic classes: the security attributes and HandlerAdminBase alias
	/// WebModal.Modal as AdminModal and reach LicenseLogic, UsersLogic, … through it.
	/// </summary>
	public static class WebModal
	{
		public class Modal : AdminModal
		{
		}
	}
}
