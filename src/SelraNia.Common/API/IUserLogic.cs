namespace SelraNia.Common.API
{
	/// <summary>Marks the server's UserLogic (no member is called through this interface).</summary>
	public interface IUserLogic : IPrincipalLogic
	{
	}
}
