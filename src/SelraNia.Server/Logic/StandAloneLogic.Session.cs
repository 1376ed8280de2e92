using SelraNia.Common.Logging;
using SelraNia.Common.Types;

namespace SelraNia.Server.Logic
{
	public partial class StandAloneLogic
	{
		/// <summary>
		/// The session of the calling thread, for logic that must not run without a logged in account.
		/// </summary>
		public static CommonSessionInfo GetValidatedSessionInfo()
		{
			CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
			if (sessionInfo == null || sessionInfo.AccountID <= 0)
			{
				Log.ServerLog.Error("GetValidatedSessionInfo: the calling thread has no valid session");
				throw new LogicException("No valid session", ServerErrorCodes.AuthFailed);
			}
			return sessionInfo;
		}
	}
}
