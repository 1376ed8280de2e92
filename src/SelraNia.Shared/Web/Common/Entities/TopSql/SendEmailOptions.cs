using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class SendEmailOptions
	{
		public static TopSql.SendEmailOptions ActLog { get; set; }
	}
}
