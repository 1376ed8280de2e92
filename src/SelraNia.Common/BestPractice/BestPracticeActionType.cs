namespace SelraNia.Common.BestPractice
{
    /// <summary>The kind of an action of a template's best practice (stored as its number).</summary>
    public enum BestPracticeActionType
    {
    }
}
