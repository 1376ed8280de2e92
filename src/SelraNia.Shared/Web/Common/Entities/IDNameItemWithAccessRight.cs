/*
 * Extends IDNameItem with an int AccessRight. The parameterless constructor leaves AccessRight 0,
 * and the other constructor passes the id and name on to the base.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class IDNameItemWithAccessRight : IDNameItem
	{
		public IDNameItemWithAccessRight()
		{
		}

		public IDNameItemWithAccessRight(long id, string name, int accessRight)
			: base(id, name)
		{
			AccessRight = accessRight;
		}

		public int AccessRight { get; set; }
	}
}
