using System;

namespace SelraNia.Shared.Web.Common.Entities
{
	// The value of one of an item's properties (Item.Properties, text) as Item.GetProperty(property) returns it:
	// the callers use it as a flag ("True"/"False", missing is false) or as its text (missing is null).
	public struct ItemPropertyValue
	{
		private readonly string value;

		public ItemPropertyValue(string value)
		{
			this.value = value;
		}

		public string Value
		{
			get { return value; }
		}

		public bool AsBool()
		{
			bool result;
			return value != null && bool.TryParse(value, out result) && result;
		}

		public static implicit operator bool(ItemPropertyValue propertyValue)
		{
			return propertyValue.AsBool();
		}

		public static implicit operator string(ItemPropertyValue propertyValue)
		{
			return propertyValue.value;
		}

		public override string ToString()
		{
			return value;
		}
	}
}
