namespace SelraNia.Common.API
{
	/// <summary>Marks the server's PollingLogic (no member is called through this interface).</summary>
	public interface IPollingLogic
	{
	}
}
