/*
 * Holds two strings, Down and Up, and has no behaviour.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class GlobalDataField
	{
		public string Down { get; set; }
		public string Up { get; set; }
	}
}
