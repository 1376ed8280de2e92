/*
 * Three gateway actions with default numbering: Complete 0, Reject 1 and Reply 2.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum GatewayAction
	{
		Complete,
		Reject,
		Reply,
	}
}
