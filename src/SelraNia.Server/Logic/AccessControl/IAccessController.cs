/*
 * Contract for role-based access. It lists roles, maps a user to a role name and to an
 * OperationCode, tests whether an operation is allowed, and adds or removes role assignments.
 * Changes can be grouped with explicit begin, commit and rollback calls.
 */
using System.Collections.Generic;
using SelraNia.Common.AccessControl;
using SelraNia.Server.Logic.PrincipalValidators;

namespace SelraNia.Server.Logic.AccessControl
{
    public interface IAccessController
    {
        List<IAccessControlItem> GetAllRoles();

        string GetRoleName(long userID);
        OperationCode GetOperations(long userID);
        bool CanPerform(long userID, OperationCode operation);

        void AssignUser(long userID, string roleName);
        void RemoveUser(long userID, string roleName);
        void RemoveUser(long userID);

        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
    }
}
