namespace SelraNia.Common.PushRequest
{
    /// <summary>How soon the clients in the polling (push) queue are told.</summary>
    public enum ABPollingPriority
    {
        Immediately
    }
}
