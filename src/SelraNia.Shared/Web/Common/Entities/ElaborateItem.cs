/*
 * An active flag together with a list of view conditions.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ElaborateItem
	{
		public bool Active { get; set; }
		public List<Views.ConditionBase> Conditions { get; set; }
	}
}
