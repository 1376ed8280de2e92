using System.Runtime.Serialization;

namespace SelraNia.Shared.JobScheduler
{
    /// <summary>
    /// The client-side (data contract) form of a job: who it runs for and on which entity.
    /// </summary>
    [DataContract]
    public class CJob
    {
        [DataMember]
        public long UserId { get; set; }

        [DataMember]
        public long DelegateId { get; set; }

        [DataMember]
        public long EntityId { get; set; }

        public CJob()
        {
        }

        public CJob(long userId, long delegateId, long entityId)
        {
            UserId = userId;
            DelegateId = delegateId;
            EntityId = entityId;
        }
    }
}
