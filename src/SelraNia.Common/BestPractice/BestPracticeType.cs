namespace SelraNia.Common.BestPractice
{
    /// <summary>The kind of a best practice of a template (stored as its number).</summary>
    public enum BestPracticeType
    {
    }
}
