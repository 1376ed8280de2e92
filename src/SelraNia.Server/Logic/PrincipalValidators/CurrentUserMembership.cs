/*
 * Creates and keeps the IUserMembership implementation named by the UserMembership setting in the
 * user-import section. On first request, under a lock, the name is prefixed with this namespace
 * and instantiated by reflection. Later calls return the same object.
 */
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Logic.PrincipalValidators
{
    public static class CurrentUserMembership
    {
        private static IUserMembership userMembership = null;
        private static object LOCK = new object();
        public static IUserMembership GetCurrent()
        {
            if (userMembership != null)
            {
                return userMembership;
            }

            lock (LOCK)
            {
                if (userMembership == null)
                {

                    if (userMembership != null)
                    {
                        return userMembership;
                    }

                    // A missing setting is logged and gives null without storing anything, so each
                    // later call reads the setting again.
                    string type = GlobalSettings.ServerSettings[GlobalSettings.UserImportCategory]["UserMembership"];
                    if (type == null)
                    {
                        Log.GetLog().Info(string.Format(Errors.ErrorPrincipalUserMembership, GlobalSettings.UserImportCategory, "UserMembership"));
                        return null;
                    }
                    try
                    {
                        // With a null assembly name, Activator searches the executing assembly, so
                        // "UserMembershipDB" resolves to
                        // SelraNia.Server.Logic.PrincipalValidators.UserMembershipDB. On failure
                        // the error is logged, the field stays null and null is returned.
                        System.Runtime.Remoting.ObjectHandle handle = System.Activator.CreateInstance(null, "SelraNia.Server.Logic.PrincipalValidators." + type);
                        userMembership = (IUserMembership)handle.Unwrap();
                    }
                    catch (System.Exception ex)
                    {
                        Log.GetLog().Error(string.Format(Errors.ErrorPrincipalUserInvalidMembershipSpecified, GlobalSettings.UserImportCategory, "UserMembership", type), ex);

                    }



                }

            }
            return userMembership;
        }
    }
}
