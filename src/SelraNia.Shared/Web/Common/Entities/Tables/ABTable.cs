/*
 * A table of a given type: its column names, field name, grid items and rows, with the rows list
 * started empty.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Tables
{
	public class ABTable
	{
		public ABTable()
		{
			Table = new List<Tables.TableItemBase>();
		}

		public List<string> Columns { get; set; }
		public string FieldName { get; set; }
		public List<Item> GridData { get; set; }
		public List<Tables.TableItemBase> Table { get; set; }
		public Enums.TableTypeEnum Type { get; set; }
	}
}
