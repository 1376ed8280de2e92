using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Calculations
{
	/// <summary>An item whose led link fields LinkedFieldsLogic changed, and which fields.</summary>
	public class LinkedFieldsItem
	{
		public LinkedFieldsItem(Item item)
		{
			Item = item;
			FieldIDs = new List<long>();
		}

		public Item Item { get; set; }
		public List<long> FieldIDs { get; set; }
	}
}
