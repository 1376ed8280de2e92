namespace SelraNia.Common.Search
{
    /// <summary>What SearchCommands.SetSearchDetails changes of a saved search.</summary>
    public struct SearchDetailsStruct
    {
        public long SearchID;
        public string Name;
        /// <summary>The search's criteria (the XML of its CSearchCriteriasDataSet).</summary>
        public string Criteria;
        public SearchType SearchType;
        public long OwnerID;
        public CrossDataSearch CrossData;
    }
}
