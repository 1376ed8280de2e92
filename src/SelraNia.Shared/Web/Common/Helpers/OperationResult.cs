namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// An answer that carries one result value.
    /// </summary>
    public class OperationResult<T>
    {
        public T Result { get; set; }

        public OperationResult()
        {
        }

        public OperationResult(T result)
        {
            Result = result;
        }
    }
}
