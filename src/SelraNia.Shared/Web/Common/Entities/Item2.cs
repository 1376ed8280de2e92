namespace SelraNia.Shared.Web.Common.Entities
{
	// Two values sent to the client together as { "Data": ..., "Data2": ... }.
	public class Item2<T1, T2>
	{
		/// <summary>
		/// Declaring the two-value constructor drops the implicit parameterless one, so this
		/// restores it.
		/// </summary>
		public Item2()
		{
		}

		public Item2(T1 data, T2 data2)
		{
			Data = data;
			Data2 = data2;
		}

		public T1 Data { get; set; }
		public T2 Data2 { get; set; }
	}
}
