using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class ConditionBase
	{
		public string Not { get; set; }
	}
}
