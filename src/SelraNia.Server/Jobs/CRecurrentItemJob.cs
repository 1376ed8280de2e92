/*
 * A data-contract job record that carries a serialized ItemData string. Its two-argument
 * constructor passes the user id as both of the first two base arguments.
 */
using System.Runtime.Serialization;

using SelraNia.Shared.JobScheduler;

namespace SelraNia.Server.Jobs
{
    [DataContract]
    public class CRecurrentItemJob : CJob
    {
        [DataMember]
        public string ItemData { get; set; }

        public CRecurrentItemJob()
        {
        }
        
        public CRecurrentItemJob(long userId, long entityId) : base(userId, userId, entityId)
        {
        }
    }
}
