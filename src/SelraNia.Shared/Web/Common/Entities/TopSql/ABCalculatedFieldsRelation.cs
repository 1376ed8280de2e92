using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABCalculatedFieldsRelation
	{
		public long? AffectedField { get; set; }
		public long? AffectingField { get; set; }
		public DateTime Date { get; set; }
		public long DelegateID { get; set; }
		public long PrincipalID { get; set; }
		public string Relation { get; set; }
		public long? TemplateID { get; set; }
	}
}
