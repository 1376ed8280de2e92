/*
 * FormattedText is 0 and Image is 1, by default numbering; AttachmentImageView.FileType holds it.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum AttachmentImageViewFileTypeEnum
	{
		FormattedText,
		Image,
	}
}
