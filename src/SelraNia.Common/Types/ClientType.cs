namespace SelraNia.Common.Types
{
	// ABUsers.ClientType: the SQL reads 1 as the desktop (project) client and 2 as the web client.
	public enum ClientType
	{
		Project = 1,
		Web = 2,
		Controller,
		LDAP,
		Smart,
	}
}
