using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// Properties of a user that the web logic asks about.
    /// </summary>
    public static class UserPropertyHelper
    {
        /// <summary>
        /// The system principal.
        /// </summary>
        public const long SystemPrincipalID = 1;

        /// <summary>
        /// Whether the principal administers the application: the system principal, a super user or the server's
        /// own user.
        /// </summary>
        public static bool IsAdmin(long principalID)
        {
            if (principalID == SystemPrincipalID)
            {
                return true;
            }

            if (principalID <= 0)
            {
                return false;
            }

            User user = PrincipalCache.GetPrincipal(principalID) as User;
            return user != null && (user.UserType == UserTypesEnum.SuperUser || user.UserType == UserTypesEnum.Server);
        }
    }
}
