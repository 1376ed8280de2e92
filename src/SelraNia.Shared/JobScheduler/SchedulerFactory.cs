using System;
using System.Collections.Generic;

namespace SelraNia.Shared.JobScheduler
{
    public static class SchedulerFactory
    {
        public const string ReportsTablePrefix = "QRTZ_SR_";
        public const string RecurrentTablePrefix = "QRTZ_RT_";

        /// <summary>
        /// A scheduler over the Quartz tables of the given type in the database the connection string names.
        /// An empty connection string gives a scheduler that keeps its jobs in memory. Schedulers over the same
        /// tables are one scheduler (one SCHED_NAME), so scheduled items and recurrent items share it.
        /// </summary>
        public static Scheduler CreateScheduler(string connectionString, SchedulerType type)
        {
            string tablePrefix = GetTablePrefix(type);
            lock (Schedulers)
            {
                // one instance per table prefix: ItemSchedulerLogic and SchedulerLogic share the QRTZ_RT_ one
                string key = tablePrefix + "|" + connectionString;
                Scheduler scheduler;
                if (!Schedulers.TryGetValue(key, out scheduler))
                {
                    scheduler = new Scheduler(connectionString, tablePrefix, "SelraNia_" + tablePrefix.TrimEnd('_'));
                    Schedulers[key] = scheduler;
                }

                return scheduler;
            }
        }

        private static readonly Dictionary<string, Scheduler> Schedulers = new Dictionary<string, Scheduler>();

        public static string GetTablePrefix(SchedulerType type)
        {
            switch (type)
            {
                case SchedulerType.Reports:
                    return ReportsTablePrefix;
                case SchedulerType.QUARTZ:
                case SchedulerType.NCrcon:
                    return RecurrentTablePrefix;
                default:
                    throw new ArgumentOutOfRangeException("type", type, "Unknown scheduler type");
            }
        }
    }
}
