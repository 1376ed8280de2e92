namespace SelraNia.Common.AccessControl
{
	/// <summary>A principal's right on a folder or a saved search (its rights rows' Right, as an int).</summary>
	public enum FolderRight
	{
		None = 0,
		Basic = 1,
		Admin = 2,
	}
}
