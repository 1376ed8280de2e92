namespace SelraNia.Server.Logic
{
    /// <summary>
    /// The pieces of a grid query that GridLogic puts together: the select list, the joins, the filter
    /// ("WHERE …" or empty) and the statements that follow the main select.
    /// </summary>
    public class SqlBuilder
    {
        public string ColumnsSql { get; set; } = "";

        public string FromSql { get; set; } = "";

        public string WhereSql { get; set; } = "";

        public string SuffixSql { get; set; } = "";
    }
}
