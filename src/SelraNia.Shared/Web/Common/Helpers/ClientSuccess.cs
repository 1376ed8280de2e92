namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// A successful answer to the client with its data.
    /// </summary>
    public class ClientSuccess<T>
    {
        public bool Success
        {
            get { return true; }
        }

        public T Data { get; set; }

        public ClientSuccess()
        {
        }

        public ClientSuccess(T data)
        {
            Data = data;
        }
    }
}
