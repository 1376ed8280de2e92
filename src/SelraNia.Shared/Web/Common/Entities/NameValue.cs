using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class NameValue
	{
		public string Value { get; set; }
	}
}
