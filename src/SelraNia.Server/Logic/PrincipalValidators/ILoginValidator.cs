/*
 * Contract for a login source. It registers or removes a user by login name, and looks up
 * principals by authentication user, email or LDAP id, each lookup returning a
 * PrincipalAuthenticationDataSet. IsIndependent reports a bool flag of the source.
 */
using SelraNia.Common.Types;
using SelraNia.Server.Utilities;

namespace SelraNia.Server.Logic.PrincipalValidators
{
    public interface ILoginValidator
    {
        bool IsIndependent { get; }

        void AssignUser(string loginName, string email, UserTypesEnum userType);
        void DeleteUser(string loginName);
        PrincipalAuthenticationDataSet ValidateUser(string authUser);
        PrincipalAuthenticationDataSet PrincipalsByEmail(string email);
        PrincipalAuthenticationDataSet PrincipalsByLdapID(string ldapID);
    }
}
