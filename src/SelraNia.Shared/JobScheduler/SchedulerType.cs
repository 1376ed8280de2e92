namespace SelraNia.Shared.JobScheduler
{
    /// <summary>
    /// Which job store a scheduler works on: Reports keeps its jobs in the QRTZ_SR_ tables,
    /// QUARTZ (scheduled items) and NCrcon (3.0 recurrent items) in the QRTZ_RT_ tables.
    /// </summary>
    public enum SchedulerType
    {
        QUARTZ,
        Reports,
        NCrcon
    }
}
