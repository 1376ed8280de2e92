/*
 * Checks the numeric values of the enums listed in the class comment. Each member is converted to
 * its integer and compared, position by position, with an expected list. Alias members are then
 * compared with the members they stand for, and a flags union is compared with a fixed number.
 */
using System;
using System.Linq;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The codes the database stores and the SQL compares: PrincipalType (users 1, groups 2), ABDocRights.AccessRight
	// (sender 1, TO 2, CC 3), AttachType (preview 9, notification 10, export templates 11, 12), ABFields.DataType (1-7, 10),
	// DocType (task 1, meeting 2), ABQueue.Status (not done yet: under 3; done 3, failed -1), ABDocPublish.Status (-1 with the error text),
	// ABPrincipalMonitor status (above 0); the field type codes under their other names, the drafts (1, 11), priorities (2 normal),
	// a group's manager (1) and plain member (4), the SubItems column (-1), and the members TryParse or "{}" leave at 0.
	public class StoredCodesTests
	{
		[Fact]
		public void EnumsHoldTheStoredCodes()
		{
			// The array is typed Enum so that members of many enum types fit in one list. Its
			// order must match the expected integers one for one, so a member added here needs its
			// code at the same place below.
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
				MonitorStatusEnum.Offline, MonitorStatusEnum.Online,
				FieldDataTypeEnum.Numeric, FieldDataTypeEnum.Boolean, FieldDataTypeEnum.BOOLEAN, FieldDataTypeEnum.UID,
				TemplateFieldDataTypeEnum.INTEGER, TemplateFieldDataTypeEnum.DATE, TemplateFieldDataTypeEnum.DECIMAL, TemplateFieldDataTypeEnum.STRING, TemplateFieldDataTypeEnum.MIXED, TemplateFieldDataTypeEnum.MULTIPLELIST,
				FieldTypeEnum.LookupValue, FieldTypeEnum.LookupQuery, FieldTypeEnum.User, FieldTypes.Lookup, FieldTypes.LookUp, FieldTypes.MultiLookup, FieldTypes.LookUpTable,
				DataTypesEnum.LookupForeignKey, DataTypesEnum.LookupForeignKeyNoCache, DocsFieldType.DateAndTime,
				DataType.YesNo, DataType.Date, DataType.DATE, DataType.SingleSelect, DataType.SINGLE_SELECT, DataType.SysPickList, DataType.MultiSelect, DataType.MULTI_SELECT, DataType.SysPickListMultiSelect, DataType.Participant,
				AttachmentTypeEnum.PreviewTemplate, AttachmentTypeEnum.PreviewTemplatePrint, AttachmentTypeEnum.NotificationTemplate, AttachmentTypeEnum.Notification,
				AccessRightEnum.Originate, AccessRightEnum.ConfirmExecution,
				ItemStatusEnum.LibraryTemplateDraft, ItemStatusEnum.Draft,
				PriorityEnum.Low, PriorityEnum.Normal, PriorityEnum.High, Priority.Medium,
				GroupMemberRoleEnum.Manager, GroupMemberRoleEnum.User, ColumnInternalEnum.SubItems,
				TransferTypeEnum.ByUser, CopyItemsTypeEnum.None
			};

			// Assert.Equal on sequences compares the length and each element in order, so a
			// missing or extra entry also fails. The rows mirror the array: for example, 5, 6, 7,
			// 5, 5, 6, 6 pairs with LookupValue through LookUpTable, and the closing 0, 0 pairs
			// with TransferTypeEnum.ByUser and CopyItemsTypeEnum.None.
			Assert.Equal(new[] { 1, 2, 1, 2, 3, 9, 10, 11, 12, 1, 2, 3, 4, 5, 6, 7, 10, 1, 2, 1, 2, 3, -1, -1, 1, 2,
				3, 1, 1, 10,
				1, 2, 3, 4, 5, 6,
				5, 6, 7, 5, 5, 6, 6,
				5, 6, 2,
				1, 2, 2, 5, 5, 5, 6, 6, 6, 7,
				9, 9, 10, 10,
				1, 2,
				1, 11,
				1, 2, 3, 2,
				1, 4, -1,
				0, 0 }, codes.Select(Convert.ToInt32));
			// These members sit in one array checked against ints, so they are compared as plain
			// numbers: 1, 11 and 2.
			Assert.Equal(new[] { 1, 11, 2 }, new[] { ItemStatus.InitializingDraft, ItemStatus.Draft, ItemPriority.Medium });
			// Enum is compared with enum, so this checks only that the five Excel aliases and the
			// two PDF aliases share those members' values, whatever those values are.
			Assert.Equal(new[] { ExportFormat.Excel, ExportFormat.Excel, ExportFormat.Excel, ExportFormat.Excel, ExportFormat.Excel, ExportFormat.PDF, ExportFormat.PDF },
				new[] { ExportFormat.EXCEL, ExportFormat.Excel2007, ExportFormat.Xlsx, ExportFormat.Data, ExportFormat.XLS, ExportFormat.Pdf, ExportFormat.PortableDocumentFormat });
			// Same kind of check: both alternative spellings must equal SYSTEM.
			Assert.Equal(new[] { ColumnEnum.SYSTEM, ColumnEnum.SYSTEM }, new[] { ColumnEnum.System, ColumnEnum.SystemField });
			// The union of the three flags must equal 7 exactly, so none can carry a bit outside
			// 1, 2 and 4.
			Assert.Equal(AttachmentPrincipalActions.Update | AttachmentPrincipalActions.Delete | AttachmentPrincipalActions.Readonly, (AttachmentPrincipalActions)7);
		}
	}
}
