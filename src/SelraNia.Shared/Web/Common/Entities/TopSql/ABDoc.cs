using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABDoc
	{
		public double? ActualWorkDuration { get; set; }
	}
}
