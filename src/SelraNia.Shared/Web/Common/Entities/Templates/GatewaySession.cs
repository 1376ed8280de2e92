namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class GatewaySession
	{
	}
}
