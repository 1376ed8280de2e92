namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// Wraps a single result value for the client.
    /// </summary>
    public class ResultWrapper<T>
    {
        public T Result { get; set; }

        public ResultWrapper()
        {
        }

        public ResultWrapper(T result)
        {
            Result = result;
        }
    }
}
