namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public interface IPrincipalLogic
	{
	}
}
