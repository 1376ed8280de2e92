using SelraNia.Shared.Web.Common.ExitPoints;

namespace SelraNia.Common.ExitPoints
{
    /// <summary>Exit point raised before and after the web client saves an item (with its sub items).</summary>
    public interface IItemEvents
    {
        IExitPointResult<ExitPointItem> BeforeItemEvent(ExitPointContext context, ItemEvent itemEvent, ref ExitPointItem item);

        IExitPointResult<ExitPointItem> AfterItemEvent(ExitPointContext context, ItemEvent itemEvent, ref ExitPointItem item);
    }
}
