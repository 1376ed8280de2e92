namespace SelraNia.Server.Logic
{
    /// <summary>
    /// The access rights of ABDocRights as the grid reads them ("Extract"): 1 the sender/owner (IsAdmin),
    /// 2 a recipient (IsTO), 3 a copy recipient (IsCC) — the values BasePrivateSql pivots on.
    /// </summary>
    public static class DBCommon
    {
        public const int ExtractFrom = 1;
        public const int ExtractTo = 2;
        public const int ExtractCc = 3;
    }
}
