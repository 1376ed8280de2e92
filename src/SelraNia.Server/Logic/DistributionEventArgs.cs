namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Represents a method that handles distribution events.
    /// </summary>
    /// <param name="sender">Sender of the event.</param>
    /// <param name="e">Method parameters.</param>
    public delegate void DistributionEventHandler(object sender, DistributionEventArgs e);
}
