/*
 * Not marked [Flags]: its values are 0, 1 and 2, not combinable bits.
 */
namespace SelraNia.Common.Types
{
	public enum RoleFlags
	{
		None = 0,
		All,
		SenderReceiverApproverWatcher,
	}
}
