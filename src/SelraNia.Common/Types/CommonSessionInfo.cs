using System;
using System.Globalization;
using System.Runtime.Remoting.Messaging;

namespace SelraNia.Common.Types
{
	/// <summary>
	/// Who a call of the logic runs for: the account (the user, or the one a delegate works for) and the user
	/// who is logged on. One is kept per thread (logical call context) by SetThreadSession.
	/// </summary>
	[Serializable]
	public class CommonSessionInfo : ICloneable
	{
		private const string ThreadSessionSlot = "SelraNia.Common.Types.CommonSessionInfo";

		private readonly long accountID;
		private readonly long userID;
		private readonly bool canProxy;
		private Version clientVersion;

		public CommonSessionInfo(long accountID)
			: this(accountID, accountID)
		{
		}

		public CommonSessionInfo(long accountID, long userID)
			: this(accountID, userID, false)
		{
		}

		public CommonSessionInfo(long accountID, long userID, bool canProxy)
			: this(accountID, userID, canProxy, null)
		{
		}

		public CommonSessionInfo(long accountID, long userID, bool canProxy, Version clientVersion)
		{
			this.accountID = accountID;
			this.userID = userID;
			this.canProxy = canProxy;
			this.clientVersion = clientVersion;
		}

		/// <summary>The principal the work is done for.</summary>
		public long AccountID
		{
			get { return accountID; }
		}

		/// <summary>The principal who is logged on.</summary>
		public long UserID
		{
			get { return userID; }
		}

		/// <summary>The account when a delegate works for it, else the user.</summary>
		public long DelegateID
		{
			get { return accountID; }
		}

		/// <summary>The logged-on user works for another account.</summary>
		public bool IsDelegate
		{
			get { return userID > 0 && accountID > 0 && accountID != userID; }
		}

		public bool CanProxy
		{
			get { return canProxy; }
		}

		/// <summary>The calling client's version; the highest version when none is known (a call inside the server).</summary>
		public Version ClientVersion
		{
			get { return clientVersion ?? new Version(int.MaxValue, 0); }
		}

		/// <summary>The call runs as the system on someone's behalf (scheduled jobs, server starts): admin checks pass.</summary>
		public bool Impersonate { get; set; }

		public object Clone()
		{
			return MemberwiseClone();
		}

		public void SetClientVersion(Version version)
		{
			clientVersion = version;
		}

		public static CommonSessionInfo GetThreadSession()
		{
			return CallContext.LogicalGetData(ThreadSessionSlot) as CommonSessionInfo;
		}

		public static void SetThreadSession(CommonSessionInfo session)
		{
			if (session == null)
			{
				CallContext.FreeNamedDataSlot(ThreadSessionSlot);
			}
			else
			{
				CallContext.LogicalSetData(ThreadSessionSlot, session);
			}
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "[AccountID={0}, UserID={1}]", accountID, userID);
		}
	}
}
