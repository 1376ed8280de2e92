namespace SelraNia.Common.Search
{
    /// <summary>Which role a user has on the items searched for, and with which right.</summary>
    public enum SearchWhereUserInEnum
    {
        AnyUserWithAnyRight,
        AnyUserWithPrimaryRight,
        AnyUserWithOthersRight,
        KnowerWithAnyRight,
        KnowerWithPrimaryRight,
        KnowerWithOthersRight,
        DoerWithAnyRight,
        DoerWithPrimaryRight,
        DoerWithOthersRight,
        ActorWithAnyRight,
        ActorWithPrimaryRight,
        ActorWithOthersRight,
        LookerWithAnyRight
    }
}
