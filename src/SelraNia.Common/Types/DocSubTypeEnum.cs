/*
 * Three subtypes numbered from zero; GeneralMeetingOffice is the default.
 */
namespace SelraNia.Common.Types
{
	public enum DocSubTypeEnum
	{
		GeneralMeetingOffice,
		QuickMeeting,
		RuleBase,
	}
}
