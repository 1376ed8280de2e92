/*
 * Which field's users to copy, when to copy them as int codes, and whether to remove users.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class CopyUser
	{
		public string Field { get; set; }
		public bool? RemoveUsers { get; set; }
		public List<int> When { get; set; }
	}
}
