using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Represents a method that handles entity events.
    /// </summary>
    /// <param name="sender">Sender of the event.</param>
    /// <param name="e">Method parameters.</param>
    public delegate void EntityEventHandler(object sender, EntityEventArgs e);
}
