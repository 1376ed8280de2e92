namespace SelraNia.Common.API
{
	/// <summary>Marks the server's GroupLogic (no member is called through this interface).</summary>
	public interface IGroupLogic : IPrincipalLogic
	{
	}
}
