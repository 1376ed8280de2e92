/*
 * Combinable notification bits; None, zero, differs from Empty, which is its own bit.
 */
namespace SelraNia.Common.Types
{
	[System.Flags]
	public enum EmailNotificationOptionsEnum
	{
		None = 0,
		DisableAll = 1,
		Empty = 2,
		NO_NOTIFICATIONS = 4,
		NotifyOnCommentInDocumentInArchive = 8,
		NotifyOnCommentInDocumentReadOnlyInArchive = 16,
		NotifyOnCommentInOwnedDocumentInArchive = 32,
	}
}
