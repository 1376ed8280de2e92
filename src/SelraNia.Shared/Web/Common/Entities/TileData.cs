/*
 * A tile's id, type and LightItem list; ToJSONReadOnlyNoNulls passes the whole tile to
 * JSONHelper's method of that name.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class TileData
	{
		public long ID { get; set; }
		public List<LightItem> Items { get; set; }
		public int Type { get; set; }

		public string ToJSONReadOnlyNoNulls()
		{
			return Helpers.JSONHelper.ToJSONReadOnlyNoNulls(this);
		}
	}
}
