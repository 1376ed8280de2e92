namespace SelraNia.Common.Entities
{
	/// <summary>A key with its value (settings, error lists).</summary>
	public class KeyValue
	{
		public KeyValue()
		{
		}

		public KeyValue(string key, string value)
		{
			Key = key;
			Value = value;
		}

		public string Key { get; set; }
		public string Value { get; set; }
	}
}
