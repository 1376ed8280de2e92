namespace SelraNia.Shared.Web.Common.Entities
{
	// A single piece of data sent to the client as { "Data": ... }.
	public class DataItem<T>
	{
		/// <summary>
		/// The parameterless constructor lets a serializer create the item.
		/// </summary>
		public DataItem()
		{
		}

		public DataItem(T data)
		{
			Data = data;
		}

		public T Data { get; set; }
	}
}
