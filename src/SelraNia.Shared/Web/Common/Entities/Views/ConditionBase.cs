/*
 * Base for QueryGroupItem and Rule: AndOr and Not, both kept as strings.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class ConditionBase
	{
		public string AndOr { get; set; }
		public string Not { get; set; }
	}
}
