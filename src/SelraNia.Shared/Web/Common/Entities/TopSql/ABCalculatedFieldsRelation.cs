/*
 * NPoco mapping of ABCalculatedFieldsRelations, with no key attribute: relation text between an
 * affecting field and an affected field, optionally per template, stamped with principal, delegate
 * and date.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABCalculatedFieldsRelations")]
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
