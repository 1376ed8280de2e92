namespace SelraNia.Shared.Web.Common.Entities
{
	/// <summary>
	/// The values are the stored ints, so renumbering would break comparisons with saved rights.
	/// </summary>
	public enum ItemAccessRight
	{
		// ABDocRights.AccessRight 1, the sender: of a draft only he counts (ServerWebModal's draft rules test AccessRight 1 / > 1).
		Update = 1,
	}
}
