/*
 * Callback type taking a delegate id, a template id and a flag, and returning a bool.
 */
namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public delegate bool Action(long delegateID, long templateID, bool isTrue);
}
