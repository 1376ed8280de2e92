/*
 * Export targets: Excel is 0, Pdf is 1, Word is 2.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ExportType
	{
		Excel,
		Pdf,
		Word,
	}
}
