namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// A successful answer to the client carrying data the client is to be notified of (e.g. the IDs of the
    /// records an upload created), serialised with JSONHelper as ClientSuccess is.
    /// </summary>
    public class ClientNotification<T>
    {
        public bool Success
        {
            get { return true; }
        }

        public T Data { get; set; }

        public ClientNotification()
        {
        }

        public ClientNotification(T data)
        {
            Data = data;
        }
    }
}
