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
        public string Name { get; set; }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public long UserId { get; set; }

        [DataMember]
        public long DelegateId { get; set; }

        [DataMember]
        public long EntityId { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        public CJob()
        {
            Enabled = true;
        }

        public CJob(long userId, long delegateId, long entityId)
            : this()
        {
            UserId = userId;
            DelegateId = delegateId;
            EntityId = entityId;
        }
    }
}
