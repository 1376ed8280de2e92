using System;

namespace SelraNia.Common.ReportService
{
    [Flags]
    public enum ReportOptions
    {
        None = 0,
        /// <summary>Leave out the items in the recycle folder.</summary>
        ExcludeDeletedItems = 1
    }
}
