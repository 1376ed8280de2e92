/*
 * Rule kinds; CalculateField, the only member, has the value 0.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum RulesEnum
	{
		CalculateField,
	}
}
