/*
 * Holds only data: where one item sits, with its delegate, folder id and name, parent doc,
 * nullable grid parent and a process Guid.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ItemProperties
	{
		public long DelegateID { get; set; }
		public long DocID { get; set; }
		public long FolderID { get; set; }
		public string FolderName { get; set; }
		public long? GridParentID { get; set; }
		public long ParentDocID { get; set; }
		public Guid ProcessID { get; set; }
	}
}
