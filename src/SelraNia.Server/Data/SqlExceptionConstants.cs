namespace SelraNia.Server.Data
{
    /// <summary>
    /// Defines a set a SQL exceptions error numbers.
    /// </summary>
    public class SqlExceptionConstants
    {
        /// <summary>
        /// 2627, 2601 and 547 are SQL Server engine errors; 50001 and 50002 are in the user-defined
        /// range.
        /// </summary>
        public const int CONSTRAINT_VIOLATION = 2627;
        public const int UNIQE_INDEX_VIOLATION = 2601;
        public const int CONSTRAINT_CONFLICT = 547;
        public const long BUSINESS_LOGIC = 50001;
        public const long CIRCULAR_REFERENCE = 50002;
    }
}
