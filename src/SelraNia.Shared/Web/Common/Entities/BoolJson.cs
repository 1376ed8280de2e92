namespace SelraNia.Shared.Web.Common.Entities
{
	// A single value sent to the client as { "Value": ... }.
	public class BoolJson<T>
	{
		public BoolJson()
		{
		}

		public BoolJson(T value)
		{
			Value = value;
		}

		public T Value { get; set; }
	}
}
