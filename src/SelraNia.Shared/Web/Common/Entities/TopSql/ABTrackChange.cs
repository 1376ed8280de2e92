/*
 * Maps ABTrackChanges rows: a field's new and previous value and value ids, the principal and
 * delegate, the date and a TransactionID. No key attribute is declared.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABTrackChanges")]
	public class ABTrackChange
	{
		public DateTime Date { get; set; }
		public long DelegateID { get; set; }
		public long? DocID { get; set; }
		public long? FieldID { get; set; }
		public string FieldName { get; set; }
		public string PrevValueID { get; set; }
		public long PrincipalID { get; set; }
		public string ReasonFieldID { get; set; }
		public long TransactionID { get; set; }
		public string Value { get; set; }
		public string ValueID { get; set; }
		public string prevValue { get; set; }
	}
}
