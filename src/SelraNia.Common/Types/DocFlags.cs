/*
 * Each option is its own power of two, so several combine with | and test with &.
 */
namespace SelraNia.Common.Types
{
	[System.Flags]
	public enum DocFlags
	{
		None = 0,
		AllowSkipPendingApproval = 1,
		GlblAccess = 2,
		HideFromAdmins = 4,
		NoCViewDue = 8,
		NoEditDue = 16,
		NoResponse = 32,
		NoViewDue = 64,
		RequireComplete = 128,
		AllowCC = 256,
		AllowUpdateCcRecipients = 512,
		AllowUpdateParent = 1024,
	}
}
