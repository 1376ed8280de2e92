namespace SelraNia.Common.Search
{
    /// <summary>What SearchCommands.CreateSearch stores for a new saved search.</summary>
    public struct CreateSearchStruct
    {
        public string Name;
        /// <summary>The search's criteria (the XML of its CSearchCriteriasDataSet).</summary>
        public string Criteria;
        public SearchType SearchType;
        public long OwnerID;
        public CrossDataSearch CrossData;
        /// <summary>Principals who may run the search.</summary>
        public long[] RegularUsers;
        /// <summary>Principals who may run and change the search.</summary>
        public long[] AdminUsers;
        /// <summary>The creator's directives ("#Folders=...#Employees=...").</summary>
        public string UserDirectives;
        public bool AddToFavorites;
    }
}
