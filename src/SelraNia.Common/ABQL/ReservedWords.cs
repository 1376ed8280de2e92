namespace SelraNia.Common.ABQL
{
    /// <summary>The reserved words of ABQL, the query language of saved searches.</summary>
    public static class ReservedWords
    {
        /// <summary>
        /// Directives stand before the criteria, as "#Name(value)" or "#Name=value", and limit the search:
        /// UserID: the user whose items are searched (his permissions apply); Folders / SearchWorkSpace: his folders;
        /// IncludeDeletedDocs: "user,state" also the items he deleted (state 2: only those);
        /// Employees / SearchHierarchy: the items of these principals (a manager's employees).
        /// </summary>
        public enum Directives
        {
            UserID,
            Folders,
            IncludeDeletedDocs,
            Employees,
            SearchWorkSpace,
            SearchHierarchy
        }

        /// <summary>The words of a criteria expression that pass into SQL as they are.</summary>
        public static readonly string[] Keywords = { "AND", "OR", "NOT", "IN", "LIKE", "BETWEEN", "IS", "NULL", "ESCAPE" };

        /// <summary>The SQL functions a criteria expression may call.</summary>
        public static readonly string[] Functions = { "dbo.ABLIKE", "dbo.likematchcase", "dbo.containswholeword" };

        /// <summary>Date words: today, and "within the last / next n days".</summary>
        public const string Today = "Today";
        public const string IntervalNegative = "IntervalNegative";
        public const string IntervalPositive = "IntervalPositive";

        /// <summary>Stands in a criteria for the results of another saved search: SEARCHID{searchID}.</summary>
        public const string SearchIDPrefix = "SEARCHID";
    }
}
