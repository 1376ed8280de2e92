namespace SelraNia.Common.ABQL
{
    /// <summary>How a query is turned into SQL for the session that runs it.</summary>
    public class QueryParserOptions
    {
        /// <summary>Whether the search runs for a delegate acting for the account the #UserID directive names.</summary>
        public bool IsDelegate { get; set; }

        /// <summary>The delegate (the real user) when <see cref="IsDelegate"/> is set.</summary>
        public long DelegateId { get; set; }
    }
}
