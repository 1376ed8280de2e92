namespace SelraNia.Server
{
	/// <summary>
	/// A result the admin console handlers send back as JSON: one, two or three values.
	/// </summary>
	public class DataResult<T>
	{
		public T Data { get; set; }

		public DataResult()
		{
		}

		public DataResult(T data)
		{
			Data = data;
		}
	}

	public class DataResult<T1, T2>
	{
		public T1 Data1 { get; set; }
		public T2 Data2 { get; set; }

		public DataResult()
		{
		}

		public DataResult(T1 data1, T2 data2)
		{
			Data1 = data1;
			Data2 = data2;
		}
	}

	public class DataResult<T1, T2, T3>
	{
		public T1 Data1 { get; set; }
		public T2 Data2 { get; set; }
		public T3 Data3 { get; set; }

		public DataResult()
		{
		}

		public DataResult(T1 data1, T2 data2, T3 data3)
		{
			Data1 = data1;
			Data2 = data2;
			Data3 = data3;
		}
	}
}
