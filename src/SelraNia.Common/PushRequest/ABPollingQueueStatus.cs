namespace SelraNia.Common.PushRequest
{
    /// <summary>Why users are put into the polling (push) queue: what their clients must refresh.</summary>
    public enum ABPollingQueueStatus
    {
        RecalcTemplate
    }
}
