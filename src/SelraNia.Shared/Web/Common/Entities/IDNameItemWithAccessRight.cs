using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class IDNameItemWithAccessRight : IDNameItem
	{
		public int AccessRight { get; set; }
	}
}
