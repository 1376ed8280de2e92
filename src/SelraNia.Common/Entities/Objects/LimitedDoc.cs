using System.Collections.Generic;

namespace SelraNia.Common.Entities.Objects
{
	/// <summary>An item found by its key field, with its custom field values and the field definitions.</summary>
	public class LimitedDoc
	{
		public LimitedDoc()
		{
			CustomFields = new List<LimitedCustomField>();
			CustomFieldsDef = new List<LimitedCustomField>();
		}

		public long DocID { get; set; }
		public string Subject { get; set; }
		public List<LimitedCustomField> CustomFields { get; set; }
		public List<LimitedCustomField> CustomFieldsDef { get; set; }
	}
}
