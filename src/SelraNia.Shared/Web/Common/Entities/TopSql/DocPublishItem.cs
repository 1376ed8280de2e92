/*
 * Plain class pairing an Item with the principal, delegate, Guid, Status and Error of its
 * publishing.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class DocPublishItem
	{
		public long DelegateID { get; set; }
		public string Error { get; set; }
		public string Guid { get; set; }
		public Item Item { get; set; }
		public long PrincipalID { get; set; }
		public int Status { get; set; }
	}
}
