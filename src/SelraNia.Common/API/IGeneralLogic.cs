namespace SelraNia.Common.API
{
	/// <summary>Marks the server's GeneralLogic (no member is called through this interface).</summary>
	public interface IGeneralLogic
	{
	}
}
