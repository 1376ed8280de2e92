/*
 * Result codes for access-control operations. None is first, so it is the default value 0.
 */
using SelraNia.Server.Utilities;

namespace SelraNia.Server.Logic.AccessControl
{
    public enum AccessControlError
    { 
        None,
        UserNotFound,
        RoleNotFound,
        SortIndexNotFound,
        WrongSortIndex,
        DuplicateSortIndex
    }
}
