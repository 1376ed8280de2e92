/*
 * Four modes numbered from zero; AssignedMail is the default.
 */
namespace SelraNia.Common.Types
{
	public enum DistributionModeEnum
	{
		AssignedMail,
		Caller,
		Direct,
		Immediate,
	}
}
