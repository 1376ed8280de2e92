/*
 * Pairs two long values, an ID and a Value, with no behaviour.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class IDLong
	{
		public long ID { get; set; }
		public long Value { get; set; }
	}
}
