/*
 * The kinds of recurrence a CRecurrence's Type can name.
 */
namespace SelraNia.Common.JobScheduler
{
    public enum RecurrenceType
    {
        Weekly,
        Monthly,
        MonthlyDay
    }
}
