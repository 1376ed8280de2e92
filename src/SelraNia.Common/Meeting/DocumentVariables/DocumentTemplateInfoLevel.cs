namespace SelraNia.Common.Meeting.DocumentVariables
{
    /// <summary>How much a template watcher reads of each template: its file only, or its variables too.</summary>
    public enum DocumentTemplateInfoLevel
    {
        Basic,
        Full
    }
}
