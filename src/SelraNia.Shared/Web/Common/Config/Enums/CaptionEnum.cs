namespace SelraNia.Shared.Web.Common.Config.Enums
{
    /// <summary>
    /// The names of the system columns that are not fields of the item itself: a view column whose Name is one of
    /// these (by ToString()) asks the grid to load that extra data for its rows.
    /// </summary>
    public enum CaptionEnum
    {
        SubItems,
        Activities,
        UserActivities,
        Comments,
        UserStatus
    }
}
