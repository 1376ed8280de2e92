/*
 * An access right code that one principal holds on one solution.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class SolutionRight
	{
		public int AccessRight { get; set; }
		public long PrincipalID { get; set; }
		public long SolutionID { get; set; }
	}
}
