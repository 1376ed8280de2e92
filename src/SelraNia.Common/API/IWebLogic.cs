namespace SelraNia.Common.API
{
	/// <summary>Marks the server's WebLogic (no member is called through this interface).</summary>
	public interface IWebLogic
	{
	}
}
