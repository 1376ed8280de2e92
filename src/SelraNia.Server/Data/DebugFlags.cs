/*
 * Each member is a single distinct bit, so any combination fits in one value; for example,
 * SqlQuery | SqlCommands is 0x1200.
 */
using System;

namespace SelraNia.Server.Data
{
    [Flags]
    public enum DebugFlags
    {
        None = 0,
        Transactions = 0x1,
        PollingQueue = 0x2,
        StackTrace = 0x4,
        Attachments = 0x8,
        Documents = 0x10,
        ClientData = 0x20,
        ExitPoints = 0x40,
        EntityCache = 0x80,
        SqlNonQuery = 0x100,
        SqlQuery = 0x200,
        FeatureUsage = 0x400,
        Meetings = 0x800,
        SqlCommands = 0x1000
    }
}
