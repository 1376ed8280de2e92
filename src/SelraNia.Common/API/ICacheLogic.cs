namespace SelraNia.Common.API
{
	/// <summary>Marks the server's CacheLogic (no member is called through this interface).</summary>
	public interface ICacheLogic
	{
	}
}
