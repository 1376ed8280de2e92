/*
 * A tree node with ID, name and title; each new node starts with an empty list of child nodes.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Users
{
	public class UsersTreeItem
	{
		/// <summary>
		/// The child list is created here, so a node can be walked or added to without a null
		/// check.
		/// </summary>
		public UsersTreeItem()
		{
			UsersTreeItems = new List<UsersTreeItem>();
		}

		public long ID { get; set; }
		public string Name { get; set; }
		public string Title { get; set; }
		public List<UsersTreeItem> UsersTreeItems { get; set; }
	}
}
