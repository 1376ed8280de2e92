/*
 * A table row's id and name, shared by DocsTableItem and UsersTableItem.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Tables
{
	public class TableItemBase
	{
		public long ID { get; set; }
		public string Name { get; set; }
	}
}
