using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class QRTZ_SR_TRIGGER
	{
		public string TRIGGER_NAME { get; set; }
		public string TRIGGER_STATE { get; set; }
	}
}
