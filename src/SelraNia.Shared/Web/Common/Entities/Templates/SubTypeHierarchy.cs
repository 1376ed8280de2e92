/*
 * A tree node: a parent ABTemplateSubType and child nodes of this same type.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class SubTypeHierarchy
	{
		public List<Templates.SubTypeHierarchy> ChildSubTypes { get; set; }
		public TopSql.ABTemplateSubType ParentSubType { get; set; }
	}
}
