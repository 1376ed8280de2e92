/*
 * The kinds of entity change passed to IEntityEvents, such as Create and ReportUpdated.
 */
namespace SelraNia.Common.ExitPoints
{
    public enum EntityEvent
    {
        Create,
        Created,
        Update,
        PreAdd,
        PreEdit,
        ReportCreated,
        ReportUpdated,
        TemplateDisable,
        UpdateTemplateAndFields
    }
}
