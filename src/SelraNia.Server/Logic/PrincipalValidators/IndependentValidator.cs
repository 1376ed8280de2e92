/*
 * Wraps a DatabaseValidator and accepts only login names and emails that pass EmailValidator,
 * lower-casing them before they are passed on. AssignUser, ValidateUser and PrincipalsByEmail
 * check their input this way. DeleteUser and PrincipalsByLdapID pass their arguments through
 * unchecked.
 */
using System;

using SelraNia.Common;
using SelraNia.Common.Validation;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Shared.Resources;
using Messages = SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Logic.PrincipalValidators
{
    public sealed class IndependentValidator : ILoginValidator
    {
        private ILoginValidator validator = new DatabaseValidator();

        public bool IsIndependent
        {
            get { return true; }
        }

        public void AssignUser(string loginName, string email, UserTypesEnum userType)
        {
            ValidateEmailAddress(ref loginName);
            if (string.IsNullOrEmpty(email)) {
                email = loginName;
            }
            else {
                ValidateEmailAddress(ref email);
            }

            validator.AssignUser(loginName, email, userType);
        }

        public void DeleteUser(string loginName)
        {
            validator.DeleteUser(loginName);
        }

        public PrincipalAuthenticationDataSet ValidateUser(string authUser)
        {
            ValidateEmailAddress(ref authUser);
            
            PrincipalAuthenticationDataSet ds = validator.ValidateUser(authUser);
            return ds;
        }

        public PrincipalAuthenticationDataSet PrincipalsByEmail(string email)
        {
            ValidateEmailAddress(ref email);
            
            PrincipalAuthenticationDataSet ds = validator.PrincipalsByEmail(email);
            return ds;
        }

        public PrincipalAuthenticationDataSet PrincipalsByLdapID(string ldapID)
        {
            return validator.PrincipalsByLdapID(ldapID);
        }

        /// <summary>
        /// The ref parameter lets one call both reject bad input with a NotValid LogicException
        /// (null, empty or invalid) and normalise the caller's variable to lower case.
        /// </summary>
        private void ValidateEmailAddress(ref string email)
        {
            if (string.IsNullOrEmpty(email) || !EmailValidator.IsEmailValid(email)) {
                throw new LogicException(
                    string.Format(Messages.Validations.ErrorPrincipalNotValidEmailAddress, email),
                    ServerErrorCodes.NotValid
                );
            }

            email = email.ToLower(); // API requires lower case
        }
    }

}
