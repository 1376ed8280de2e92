/*
 * Caches each user's OperationCode flags by user ID, within the size and timeout limits of the
 * CacheSizeTimeout base. Values for keys come from GetValueOfKey, which forwards the ID to the
 * callback given at construction.
 */
using SelraNia.Common.AccessControl;
using SelraNia.Common.Utilities;

namespace SelraNia.Server.Logic.AccessControl
{
    internal class AccessControlCache : CacheSizeTimeout<long, OperationCode>
    {
        #region Constants

        /// <summary>
        /// These are the fallbacks AccessController uses when server settings give no cache size or
        /// timeout.
        /// </summary>
        public const int DefaultSize = 1000;
        public const int DefaultTimeout = 5;

        #endregion
        #region GetOperations delegate

        internal delegate OperationCode GetOperations(long userID);

        #endregion

        #region Constructors

        private GetOperations callback;

        public AccessControlCache(GetOperations callback, int timeout, int size)
            : base(timeout, size)
        {
            this.callback = callback;
        }

        protected override OperationCode GetValueOfKey(long key)
        {
            return callback(key);
        }

        #endregion
    }
}
