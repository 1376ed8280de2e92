using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	// ABNumeratorValuesBrokerClient names the table beside ABNumerators
	[TableName("ABNumeratorValues")]
	public class ABNumeratorValue
	{
		public long FieldID { get; set; }
	}
}
