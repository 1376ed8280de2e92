/*
 * Transfer states: New is 0 and Waiting is 1.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum TransferStatusEnum
	{
		New,
		Waiting,
	}
}
