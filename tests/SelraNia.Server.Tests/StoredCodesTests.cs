using System;
using System.Linq;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The codes the database stores and the first commit's SQL compares: PrincipalType (users 1, groups 2), ABDocRights.AccessRight
	// (sender 1, TO 2, CC 3), AttachType (preview 9, notification 10, export templates 11, 12), ABFields.DataType (1-7, 10),
	// DocType (task 1, meeting 2), ABQueue.Status (not done yet: under 3; done 3, failed -1), ABDocPublish.Status (-1 with the error text),
	// ABPrincipalMonitor status (above 0).
	public class StoredCodesTests
	{
		[Fact]
		public void EnumsHoldTheStoredCodes()
		{
			Enum[] codes =
			{
				PrincipalTypeEnum.User, PrincipalTypeEnum.Group,
				DocRightsEnum.Owner, DocRightsEnum.TO, DocRightsEnum.CC,
				AttachmentTypeEnum.PreviewAttachment, AttachmentTypeEnum.NotificationAttachment, AttachmentTypeEnum.ExportTemplateExcel, AttachmentTypeEnum.ExportTemplateWord,
				FieldDataTypeEnum.BOOL, FieldDataTypeEnum.DATE, FieldDataTypeEnum.FLOAT, FieldDataTypeEnum.TEXT, FieldDataTypeEnum.LOOKUP,
				FieldDataTypeEnum.MULTILOOKUP, FieldDataTypeEnum.USER, FieldDataTypeEnum.ATTACHMENT,
				DocTypeEnum.Task, DocTypeEnum.Meeting,
				QueueStatusEnum.Waiting, QueueStatusEnum.InProgress, QueueStatusEnum.Queued, QueueStatusEnum.QueueFaild,
				DocPublishStatusEnum.COMPILATION_FAILED,
				MonitorStatusEnum.Offline, MonitorStatusEnum.Online
			};

			Assert.Equal(new[] { 1, 2, 1, 2, 3, 9, 10, 11, 12, 1, 2, 3, 4, 5, 6, 7, 10, 1, 2, 1, 2, 3, -1, -1, 1, 2 }, codes.Select(Convert.ToInt32));
		}
	}
}
