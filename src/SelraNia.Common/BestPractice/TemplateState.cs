namespace SelraNia.Common.BestPractice
{
    /// <summary>Which templates a list shows: all of them (Show), only the enabled ones, or only the disabled ones.</summary>
    public enum TemplateState
    {
        Show,
        Enabled,
        Disabled
    }
}
