/*
 * A pair of strings, id and text, with lower-case names.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class idText
	{
		public string id { get; set; }
		public string text { get; set; }
	}
}
