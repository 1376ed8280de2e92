/*
 * An int [Flags] set of 30 options, each a distinct power of two from 1 up to 536870912, so any
 * mix fits in one int. TaskFlagsValue converts to and from this type and masks with it bit for
 * bit.
 */
namespace SelraNia.Common.Types
{
	[System.Flags]
	public enum OptionsFlags
	{
		None = 0,
		AllowAttach = 1,
		AllowForward = 2,
		AllowReject = 4,
		ArbitraryComments = 8,
		AssociateRelatedItem = 16,
		AttachDocument = 32,
		DefaultTaskOwnerCanClose = 64,
		DefaultTaskOwnerCanEditCC = 128,
		DefaultTaskOwnerCanForward = 256,
		DefaultTaskOwnerCanReject = 512,
		DefaultTaskSubjectFromParentOff = 1024,
		Forward = 2048,
		HideClosed = 4096,
		MeetingDontAddDistributionListToToList = 8192,
		ModifyCC = 16384,
		NoNotification = 32768,
		PublishStatus = 65536,
		Reject = 131072,
		RequireResponseOnComplete = 262144,
		SetExternalData = 524288,
		Skip = 1048576,
		TaskDontCopySubjectFromParent = 2097152,
		TaskOwnerCanClose = 4194304,
		TaskOwnerCanEditCC = 8388608,
		TaskOwnerCanForward = 16777216,
		TaskOwnerCanReject = 33554432,
		WithAttachments = 67108864,
		WithCViewDue = 134217728,
		WithResponse = 268435456,
		WithViewDue = 536870912,
	}
}
