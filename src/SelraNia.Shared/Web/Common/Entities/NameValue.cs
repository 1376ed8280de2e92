/*
 * A name and a text value, built empty or from both at once.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public class NameValue
	{
		public NameValue()
		{
		}

		public NameValue(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; set; }
		public string Value { get; set; }
	}
}
