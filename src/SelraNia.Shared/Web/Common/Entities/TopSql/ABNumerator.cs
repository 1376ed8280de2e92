/*
 * Maps ABNumerators rows through NPoco; no primary key attribute is declared on it.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABNumerators")]
	public class ABNumerator
	{
		public long FieldID { get; set; }
		public long LookupID { get; set; }
		public int StartIndex { get; set; }
	}
}
