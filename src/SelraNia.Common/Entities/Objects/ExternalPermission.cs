namespace SelraNia.Common.Entities.Objects
{
	/// <summary>A permission row of an imported permissions sheet, with the result of its import.</summary>
	public class ExternalPermission
	{
		public long ID { get; set; }
		public string Name { get; set; }
		public int Type { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
		public int Permission { get; set; }
		public bool IsProcessManager { get; set; }
		public string Error { get; set; }
	}
}
