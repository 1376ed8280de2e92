namespace SelraNia.Common.Search
{
    /// <summary>The fields a simple search looks in (R0_/R1_: the same field of the parent / first-level item).</summary>
    public enum SimpleSearchFieldsEnum
    {
        Subject,
        ID,
        ActivityDescription,
        Description,
        Minuter,
        Decider,
        R0_Subject,
        R0_ID,
        R0_ActivityDescription,
        r0_Description,
        R1_Subject,
        R1_ID,
        r1_ActivityDescription,
        R1_Description
    }
}
