namespace SelraNia.Common.Entities
{
	/// <summary>An ID with its display value.</summary>
	public class IDValue
	{
		public IDValue()
		{
		}

		public IDValue(long id, string value)
		{
			ID = id;
			Value = value;
		}

		public long ID { get; set; }
		public string Value { get; set; }
	}
}
