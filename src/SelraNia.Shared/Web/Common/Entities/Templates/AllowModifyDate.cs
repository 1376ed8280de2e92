/*
 * An Allow flag with a field id and a list of long values.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class AllowModifyDate
	{
		public bool Allow { get; set; }
		public long Field { get; set; }
		public List<long> Values { get; set; }
	}
}
