using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class DocumentData
	{
		public List<TopSql.DocumentItem> DocumentItems { get; set; }

		// The document's main item: the items are stored main item first, then the items it holds.
		public DocumentItem GetMainItem()
		{
			if (DocumentItems == null || DocumentItems.Count == 0)
			{
				return null;
			}
			return DocumentItems[0];
		}
	}
}
