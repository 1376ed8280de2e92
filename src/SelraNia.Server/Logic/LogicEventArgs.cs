namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Represents a method that handles logic events.
    /// </summary>
    /// <param name="sender">Sender of the event.</param>
    /// <param name="e">Method parameters.</param>
    public delegate void LogicEventHandler(object sender, LogicEventArgs e);

}
