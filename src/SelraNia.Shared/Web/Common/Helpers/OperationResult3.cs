/*
 * Holds three independently typed result values in settable properties, filled either all at once
 * by the three-argument constructor or one by one after the parameterless one.
 */
namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// An answer that carries three result values.
    /// </summary>
    public class OperationResult<T1, T2, T3>
    {
        public T1 Result1 { get; set; }

        public T2 Result2 { get; set; }

        public T3 Result3 { get; set; }

        /// <summary>
        /// Leaves each result at its type's default value until it is set.
        /// </summary>
        public OperationResult()
        {
        }

        public OperationResult(T1 result1, T2 result2, T3 result3)
        {
            Result1 = result1;
            Result2 = result2;
            Result3 = result3;
        }
    }
}
