namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// The error codes an imported user line reports (User.ErrorEnum).
	public static class ErrorEnum
	{
		public const string Exists = "Exists";
		public const string MoreThenOne = "MoreThenOne";
	}
}
