/*
 * A three-valued boolean whose zero default means Null, not False.
 */
namespace SelraNia.Common.Types
{
	public enum TriStateBool
	{
		Null = 0,
		False = 1,
		True = 2,
	}
}
