namespace SelraNia.Common.Types
{
	public enum ClientType
	{
		Controller,
		LDAP,
		Project,
		Smart,
		Web,
	}
}
