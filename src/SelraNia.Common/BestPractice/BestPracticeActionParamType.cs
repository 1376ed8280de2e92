namespace SelraNia.Common.BestPractice
{
    /// <summary>The kind of a parameter of a best practice action (stored as its number).</summary>
    public enum BestPracticeActionParamType
    {
    }
}
