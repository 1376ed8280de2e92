/*
 * Internal list of stored procedure names. The attribute silences the plural-name rule for this
 * enum, which is not a flags enum.
 */
using System.Diagnostics.CodeAnalysis;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Server.Data
{
    [SuppressMessage("Microsoft.Naming", "CA1717:OnlyFlagsEnumsShouldHavePluralNames")]
    internal enum StoredProcedure
    {
        UsageSystemOverall,
        UsageSystemPerUser,
        VariableSet,
        VariableGet,
        VariableGetDate,
        VariableGetNumber,
        VariableGetString
    }
}
