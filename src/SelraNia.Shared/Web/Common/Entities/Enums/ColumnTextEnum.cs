namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// Names of the system columns a view adds by name.
	public enum ColumnTextEnum
	{
		/// <summary>
		/// The member's name is the column's text, so renaming it changes that text.
		/// </summary>
		SubItems,
	}
}
