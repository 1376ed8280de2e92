using System.Runtime.Serialization;

using SelraNia.Common.ClientDataSets;

namespace SelraNia.Common.JobScheduler
{
    /// <summary>
    /// A recurrent item as SchedulerLogic.LoadRecurrentItemJobs hands it to the client: its recurrence and the item data.
    /// </summary>
    [DataContract]
    public class ScheduledItem
    {
        [DataMember]
        public CRecurrence Recurrence { get; set; }

        [DataMember]
        public CDocDataSet ItemData { get; set; }
    }
}
