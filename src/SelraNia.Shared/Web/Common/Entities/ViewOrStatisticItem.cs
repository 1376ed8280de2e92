/*
 * Pairs a long ID with an integer type code.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ViewOrStatisticItem
	{
		public long ID { get; set; }
		public int Type { get; set; }
	}
}
