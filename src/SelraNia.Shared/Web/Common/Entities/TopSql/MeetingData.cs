using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class MeetingData
	{
		public string MeetingMetaData { get; set; }
	}
}
