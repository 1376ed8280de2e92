/*
 * Carries the four standard exception constructors, so callers can raise it with or without a
 * message and wrap another failure as its inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace SelraNia.Common.AutoUpdate
{
    /// <summary>Reading or writing the client update packages in the database failed.</summary>
    [Serializable]
    public class UpdateDataException : Exception
    {
        public UpdateDataException()
        {
        }

        public UpdateDataException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Wrap the underlying failure here so its type and stack stay reachable through
        /// InnerException.
        /// </summary>
        public UpdateDataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Formatters rebuild a serialized instance through this constructor, which hands the saved
        /// data to Exception's own constructor.
        /// </summary>
        protected UpdateDataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
