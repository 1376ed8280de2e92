/*
 * A ConditionBase holding further ConditionBase criteria, so groups can nest inside groups.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class QueryGroupItem : ConditionBase
	{
		public List<Views.ConditionBase> CriteriaConditions { get; set; }
	}
}
