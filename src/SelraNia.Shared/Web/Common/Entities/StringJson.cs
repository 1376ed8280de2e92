namespace SelraNia.Shared.Web.Common.Entities
{
	// A single value sent to the client as { "Value": ... }.
	public class StringJson<T>
	{
		public StringJson()
		{
		}

		public StringJson(T value)
		{
			Value = value;
		}

		public T Value { get; set; }
	}
}
