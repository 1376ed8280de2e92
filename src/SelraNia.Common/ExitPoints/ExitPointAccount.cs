namespace SelraNia.Common.ExitPoints
{
    /// <summary>The user an exit point runs for, and the delegate (account) he acts as.</summary>
    public class ExitPointAccount
    {
        public long UserId { get; set; }

        public long DelegateId { get; set; }
    }
}
