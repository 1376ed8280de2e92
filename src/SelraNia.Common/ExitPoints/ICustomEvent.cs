using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Common.ExitPoints
{
    /// <summary>Customer-specific action the web client starts on the items of a view (DataHandler key "Custom").</summary>
    public interface ICustomEvent
    {
        IExitPointResult<List<Item>> CustomEvent(ExitPointContext context, long viewID, List<Item> items);
    }
}
