namespace SelraNia.Common.Utilities
{
	/// <summary>The ADO.NET provider a GenericDal connects with.</summary>
	public enum DataProvider
	{
		SQL,
		OLEDB,
		ODBC
	}
}
