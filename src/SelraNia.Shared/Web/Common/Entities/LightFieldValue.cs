namespace SelraNia.Shared.Web.Common.Entities
{
	// A field value of a light item: the field and its key and shown value.
	public class LightFieldValue
	{
		public long FieldID { get; set; }
		public string Key { get; set; }
		public string Value { get; set; }
	}
}
