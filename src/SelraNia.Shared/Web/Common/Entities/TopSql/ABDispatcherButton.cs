/*
 * NPoco mapping of two columns of ABDispatcherButtons: a button's text and its action data.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABDispatcherButtons")]
	[PrimaryKey("DispatcherButtonID")]
	public class ABDispatcherButton
	{
		public string ActionData { get; set; }
		public string ButtonText { get; set; }
	}
}
