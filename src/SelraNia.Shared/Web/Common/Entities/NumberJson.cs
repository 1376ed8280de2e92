namespace SelraNia.Shared.Web.Common.Entities
{
	// A single value sent to the client as { "Value": ... }.
	public class NumberJson<T>
	{
		public NumberJson()
		{
		}

		public NumberJson(T value)
		{
			Value = value;
		}

		public T Value { get; set; }
	}
}
