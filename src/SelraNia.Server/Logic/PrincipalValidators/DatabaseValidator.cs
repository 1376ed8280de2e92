/*
 * Implements ILoginValidator directly on the principal tables through UserValidatorCommands. Each
 * lookup fills a fresh PrincipalAuthenticationDataSet. For ValidateUser and PrincipalsByEmail,
 * each row is then marked as a Role or a Person from its user type, and changes are accepted so
 * the rows read as unchanged. AssignUser derives a display user name and a fallback email from the
 * login name before writing. IndependentValidator wraps this class and adds email checks.
 */
using System;

using SelraNia.Common.Types;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Server.Data;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Resources;
using Messages = SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Logic.PrincipalValidators
{
    public sealed class DatabaseValidator : ILoginValidator
    {
        #region ILoginValidator Members

        /// <summary>
        /// Returns false, while IndependentValidator returns true.
        /// </summary>
        public bool IsIndependent
        {
            get { return false; }
        }

        public void AssignUser(string loginName, string email, UserTypesEnum userType)
        {
            if (string.IsNullOrEmpty(loginName)) {
                throw new ArgumentException("Argument cannot be null or empty.", "loginName");
            }

            // can't assign API typed users
            if (userType == UserTypesEnum.None || userType == UserTypesEnum.API)
            {
                // Also rejects None, which SetPrincipalType treats as a role rather than a person.
                throw new Exception(string.Format("Cannot assign user of type {0}.", userType));
            }

            // 1. UniqueID
            PrincipalAuthenticationDataSet dataSet = new PrincipalAuthenticationDataSet();
            // An existing row supplies the unique ID for reuse; with no row, null is passed so the
            // command works without an existing ID.
            UserValidatorCommands.GetUser(loginName, dataSet);

            bool alreadyExists = (dataSet.ABPrincipalAuthentication.Count > 0);
            string uniqueID = (alreadyExists) ? dataSet.ABPrincipalAuthentication[0].UniqueID : null;

            // Runs before the duplicate check, so an existing user is written again under its old
            // ID. When email is empty, it comes from the login name if that contains "@",
            // otherwise null.
            UserValidatorCommands.AssignUser(uniqueID, loginName, userType, GetUserName(loginName), string.IsNullOrEmpty(email) ? GetUserEmail(loginName) : email);
            // The caller gets this LogicException even though the write above has already
            // completed.
            if (alreadyExists) {
                throw new LogicException(string.Format("User [{0}] already assigned.", loginName), ServerErrorCodes.UserValidatorUserAlreadyAssigned);
            }
        }

        public void DeleteUser(string loginName)
        {
            UserValidatorCommands.DeleteUser(loginName);
        }

        public PrincipalAuthenticationDataSet ValidateUser(string authUser)
        {
            // Disallow empty or blank usernames from getting in.
            if (string.IsNullOrEmpty(authUser)) {
                Log.GetLog().Warn(Messages.Errors.WarningNoAuthUser);
                throw new Exception(Messages.Errors.WarningNoAuthUser);
            }

            PrincipalAuthenticationDataSet dataSet = new PrincipalAuthenticationDataSet();
            UserValidatorCommands.GetUser(authUser, dataSet);
            
            if (dataSet != null) {
                this.SetPrincipalType(dataSet);
                // Accepting after SetPrincipalType keeps those edits from showing as pending row
                // modifications.
                dataSet.AcceptChanges();
            }
            return dataSet;
        }

        public PrincipalAuthenticationDataSet PrincipalsByEmail(string email)
        {
            PrincipalAuthenticationDataSet dataSet = new PrincipalAuthenticationDataSet();
            UserValidatorCommands.PrincipalsByEmail(email, dataSet);
            
            // If no results return the same email input and same email output.
            if (dataSet.ABPrincipalAuthentication.Count == 0)
            {
                var principal = dataSet.ABPrincipalAuthentication.NewABPrincipalAuthenticationRow();
                principal.UniqueID = GuidHelper.CreateReference();
                principal.LoginName = email;
                principal.UserName = email;
                principal.UserType = (short)UserTypesEnum.User;
                principal.Email = email;
                
                dataSet.ABPrincipalAuthentication.AddABPrincipalAuthenticationRow(principal);
            }

            this.SetPrincipalType(dataSet);
            dataSet.AcceptChanges();
            return dataSet;

        }

        public PrincipalAuthenticationDataSet PrincipalsByLdapID(string ldapID)
        {
            PrincipalAuthenticationDataSet dataSet = new PrincipalAuthenticationDataSet();
            // The ID is passed to PrincipalsByGuid; unlike the other lookups, principal types are
            // not set and changes are not accepted.
            UserValidatorCommands.PrincipalsByGuid(ldapID, dataSet);            
            return dataSet;
        }

        #endregion

        private string GetUserName(string loginName)
        {
            int slashIndex;
            if ((slashIndex = loginName.IndexOf("\\")) != -1) {
                return loginName.Substring(slashIndex + 1);
            }

            int atIndex;
            if ((atIndex = loginName.IndexOf("@")) != -1) {
                return loginName.Substring(0, atIndex);
            }

            return null;
        }

        private string GetUserEmail(string loginName)
        {
            if (loginName.Contains("@")) {
                return loginName;
            }

            return null;
        }

        private void SetPrincipalType(PrincipalAuthenticationDataSet ds)
        {
            foreach (PrincipalAuthenticationDataSet.ABPrincipalAuthenticationRow row in ds.ABPrincipalAuthentication.Rows)
            {
                // Only UserType None becomes Role; every other type becomes Person.
                if (row.UserType == (short)UserTypesEnum.None)
                {
                    row.PrincipalType = (short)PrincipalTypeEnum.Role;
                }
                else
                {
                    row.PrincipalType = (short)PrincipalTypeEnum.Person;
                }
            }
        }
    }
}
