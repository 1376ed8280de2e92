/*
 * Holds only data: a pair of long bounds, Lower and Upper.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class FieldDefaultRange
	{
		public long Lower { get; set; }
		public long Upper { get; set; }
	}
}
