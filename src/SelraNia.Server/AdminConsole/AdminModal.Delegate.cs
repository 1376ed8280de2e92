namespace SelraNia.Server.AdminConsole
{
	public partial class AdminModal
	{
		/// <summary>
		/// One delegate line of the delegates import: the principal and its delegate by e-mail, and their IDs
		/// (-1 when the e-mail matched no principal), as ImportDelegates and GetDelegates return it.
		/// </summary>
		public class Delegate
		{
			public long PrincipalID { get; set; }

			public string PrincipalEmail { get; set; }

			public long DelegatePrincipalID { get; set; }

			public string DelegateEmail { get; set; }
		}
	}
}
