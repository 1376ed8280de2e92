/*
 * Twelve names numbered from zero in order; ABEntityType_Template is zero, the default.
 */
namespace SelraNia.Common.Types
{
	public enum DistributionEntityTypeEnum
	{
		ABEntityType_Template,
		Attachment,
		CalendarMapping,
		Doc,
		Document,
		Item,
		LogSendMessage,
		LogSendMessageById,
		SetPropertyArg,
		Template,
		Templates,
		system,
	}
}
