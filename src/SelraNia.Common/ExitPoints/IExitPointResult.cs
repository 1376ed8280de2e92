/*
 * An exit point call's outcome: its status, a reason and a value.
 */
namespace SelraNia.Common.ExitPoints
{
    public interface IExitPointResult<T>
    {
        ExitPointStatus Status { get; }

        string Reason { get; }

        T Value { get; }
    }
}
