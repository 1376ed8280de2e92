/*
 * A class with no members, used as the element type of KeyFieldsContainer.KeyFields.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public class KeyField
	{
	}
}
