/*
 * Nine actions numbered zero to eight; Approve is zero, the default.
 */
namespace SelraNia.Common.Types
{
	public enum CompleteActionEnum
	{
		Approve,
		Cancel,
		Complete,
		Delete,
		Freeze,
		Next,
		Reject,
		Reopen,
		Unfreeze,
	}
}
