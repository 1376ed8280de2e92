using SelraNia.Common.Types;

namespace SelraNia.Common.AccessControl
{
	/// <summary>
	/// The part a user has in an item, as the search's "where the user is" criteria name it, with the item right
	/// (DocRightsEnum) that the search's SQL looks for: Know the viewers (CC), Do the recipients (TO), Look the observers.
	/// </summary>
	public enum RightLevel : long
	{
		Know = (long)DocRightsEnum.CC,
		Do = (long)DocRightsEnum.TO,
		Look = (long)DocRightsEnum.Observer,
	}
}
