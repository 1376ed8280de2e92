namespace SelraNia.Common.ExitPoints
{
    /// <summary>What an exit point module asks the server to do after it ran.</summary>
    public enum ExitPointStatus
    {
        Continue,
        Cancel,
        Alter,
        EditResult,
        ItemUpdated,
        Error
    }
}
