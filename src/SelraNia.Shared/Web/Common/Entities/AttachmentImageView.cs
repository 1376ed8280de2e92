/*
 * Carries one attachment for viewing: its ids, title, lock, file type, and a list of Base64
 * strings.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class AttachmentImageView
	{
		public long AttachID { get; set; }
		public List<string> Base64List { get; set; }
		public long DocID { get; set; }
		public Enums.AttachmentImageViewFileTypeEnum FileType { get; set; }
		public AttachmentLock Lock { get; set; }
		public string Title { get; set; }
	}
}
