/*
 * Meeting logic for the quick-meeting document subtype; it takes everything from BaseMeetingLogic
 * except reporting QuickMeeting as its subtype and ignoring attachments.
 */
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Server.Logic
{
	public class QuickMeetingLogic : BaseMeetingLogic
	{
		#region Properties

		public override DocSubTypeEnum DocSubType { get { return DocSubTypeEnum.QuickMeeting; } }

		#endregion Properties

		#region Public methods

		public override void AddDocumentAttachment(string documentGuid, string fullFileName, bool isDocumentEmbeddedattachment, byte[] bytes)
		{
			//do nothing for this.
		}

		#endregion Public methods
	}
}
