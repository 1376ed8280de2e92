/*
 * Carries a ServerErrorCodes value alongside an ordinary exception message and keeps it across
 * runtime serialization. Every constructor funnels into the three-argument one, so the overloads
 * without a code get GeneralError. The code is written as an integer under "ErrorCode" and turned
 * back into a ServerErrorCodes by FromCode when the exception is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace SelraNia.Common.Logging
{
	/// <summary>An error of the server's logic, with the code the client reads.</summary>
	[Serializable]
	public class LogicException : ApplicationException
	{
		private readonly ServerErrorCodes errorCode;

		public LogicException()
			: this(null, ServerErrorCodes.GeneralError, null)
		{
		}

		public LogicException(string message)
			: this(message, ServerErrorCodes.GeneralError, null)
		{
		}

		public LogicException(string message, Exception innerException)
			: this(message, ServerErrorCodes.GeneralError, innerException)
		{
		}

		public LogicException(string message, ServerErrorCodes errorCode)
			: this(message, errorCode, null)
		{
		}

		public LogicException(string message, ServerErrorCodes errorCode, Exception innerException)
			: base(message, innerException)
		{
			this.errorCode = errorCode ?? ServerErrorCodes.GeneralError;
		}

		protected LogicException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			errorCode = ServerErrorCodes.FromCode(info.GetInt32("ErrorCode"));
		}

		public ServerErrorCodes ErrorCode
		{
			get { return errorCode; }
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// The code is stored as its integer Code, or 0 when none is set; the serialization
			// constructor reads it back under this same key.
			info.AddValue("ErrorCode", errorCode == null ? 0 : errorCode.Code);
		}
	}
}
