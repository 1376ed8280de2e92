namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ClientType
	{
		Controller,
		Project,
		Web,
	}
}
