/*
 * Like idText, an id and text pair, plus a Group string.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class idTextWithGroup
	{
		public string Group { get; set; }
		public string id { get; set; }
		public string text { get; set; }
	}
}
