/*
 * Exception for access-control failures that carries an AccessControlError code alongside the
 * message. Every constructor chains into the four-argument one, which passes the message and inner
 * exception to ApplicationException and stores the code. Overloads that take no code use
 * AccessControlError.None.
 */
using System;

namespace SelraNia.Server.Logic.AccessControl
{
    public class AccessControlException : ApplicationException
    {
        #region Constructors

        public AccessControlException(string message)
            : this(message, AccessControlError.None)
        {
        }

        public AccessControlException(string message, AccessControlError error)
            : this(message, null, error)
        {
        }

        public AccessControlException(string message, Exception innerException)
            : this(message, innerException, AccessControlError.None)
        {
        }

        public AccessControlException(string message, Exception innerException, AccessControlError error)
            : base(message, innerException)
        {
            this.error = error;
        }

        #endregion

        #region Properties

        private readonly AccessControlError error;
        public AccessControlError Error
        {
            get { return error; }
        }

        #endregion
    }
}
