/*
 * Declares no members, so an instance carries no data of its own.
 */
namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class AttachmentData
	{
	}
}
