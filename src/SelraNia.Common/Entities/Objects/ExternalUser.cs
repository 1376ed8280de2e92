namespace SelraNia.Common.Entities.Objects
{
	/// <summary>A user row of an imported users sheet, with the result of its import.</summary>
	public class ExternalUser
	{
		public long PrincipalID { get; set; }
		public string Name { get; set; }
		public string Email { get; set; }
		public string Error { get; set; }
		public bool IsImported { get; set; }
	}
}
