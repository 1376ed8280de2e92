/*
 * Name-value string pairs keyed by Name; the table name is taken from the class name.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[PrimaryKey("Name", AutoIncrement = false)]
	public class ABVariable
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
