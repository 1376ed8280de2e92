namespace SelraNia.Server.Jobs
{
    /// <summary>
    /// Name of the job corresponding to the specified type.
    /// </summary>
    public enum JobNameEnum
    {
        /// <summary>
        /// No explicit values, so these are 0, 1 and 2 in declaration order.
        /// </summary>
        RecurrentItem, ScheduledReport, RecurrentTask
    }
}
