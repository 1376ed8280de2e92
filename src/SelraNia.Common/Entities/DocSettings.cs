using System;
using System.Collections.Generic;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>The per-principal settings of an item: each principal's own row (UserID = AccountID).</summary>
	public class DocSettings
	{
		private readonly Dictionary<long, DocSetting> settings = new Dictionary<long, DocSetting>();

		public void Add(DocSetting setting)
		{
			if (setting.UserID == setting.PrincipalID)
				settings[setting.PrincipalID] = setting;
		}

		public DocSetting this[long principalID]
		{
			get
			{
				DocSetting setting;
				return settings.TryGetValue(principalID, out setting) ? setting : null;
			}
		}

		/// <summary>The settings of the current session's account, or null when it has none yet.</summary>
		public DocSetting CurrentUserSettings
		{
			get
			{
				CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
				return session == null ? null : this[session.AccountID];
			}
		}

		public object GetDocSettingScheduledToDate(long principalID)
		{
			DocSetting setting = this[principalID];
			if (setting == null || Entity.IsNullDate(setting.ScheduledTo))
				return DBNull.Value;
			return setting.ScheduledTo;
		}
	}
}
