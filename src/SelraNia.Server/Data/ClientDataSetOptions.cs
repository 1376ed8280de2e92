/*
 * Bit flags combined with | to choose how client data sets are built. WithoutRefreshDocs and
 * FilterUserActivities already include other bits.
 */
using System;

namespace SelraNia.Server.Data
{
    [Flags]
    public enum ClientDataSetOptions
    {
        None = 0,
        ApplyPermissioms = 0x0001,
        IgnoreSubitems = 0x0010,
        /// <summary>
        /// Marked obsolete at error level, so any use fails to compile.
        /// </summary>
        [Obsolete("Use explicitly activities count.", true)]
        LatestActivities = 0x0020,
        FormatUserActivities = 0x0040,
        UserActivitiesOnly = 0x0080,
        EnsureUserActivities = 0x0100,
        WithoutRefreshDocs = IgnoreSubitems | EnsureUserActivities,
        Default = ApplyPermissioms,
        FilterUserActivities = ApplyPermissioms | 0x0200,
    }
}
