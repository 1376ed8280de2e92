/*
 * Outcomes of a lock attempt, plus a predicate type over a queue entry.
 */
namespace SelraNia.Server.Data.Dashboard
{
    public enum LockResult
    {
        AlreadyLocked,
        AquiredLock,
        LockedByPrincipal
    }

    public delegate bool QueueItemDelegate(SelraNia.Shared.Web.Common.Entities.TopSql.ABQueue queue);
}
