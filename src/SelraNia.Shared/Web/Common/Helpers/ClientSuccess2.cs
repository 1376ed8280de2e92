namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// A successful answer to the client with two pieces of data.
    /// </summary>
    public class ClientSuccess<T1, T2>
    {
        public bool Success
        {
            get { return true; }
        }

        public T1 Data { get; set; }

        public T2 Data2 { get; set; }

        public ClientSuccess()
        {
        }

        public ClientSuccess(T1 data)
        {
            Data = data;
        }

        public ClientSuccess(T1 data, T2 data2)
        {
            Data = data;
            Data2 = data2;
        }
    }
}
