// ---------------------------------------------
// Type   : SelraNia.Server.Logic.GeneralLogic
// Created    On: 12/04/09
// Date Last  Mod: 16/10/19
// ---------------------------------------------
using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;

namespace SelraNia.Server.Logic
{
	public class GeneralLogic : IGeneralLogic
    {
        #region private

        /// <summary>
        /// Zero means the server details have not been read yet; readServerDetails fills this field
        /// and serverName together from one row.
        /// </summary>
        private long serverID;
		private string serverName;

		/// <summary>
		/// Cached copy of GeneralCommands.Settings, filled on first use by the Settings getter.
		/// </summary>
		private SettingsCollection settings;
        #endregion private

        #region properties

        public string License => GeneralCommands.GetLicense();

        public SettingsCollection Settings
        {
	        get
	        {
		        // Double-checked locking: the unlocked test skips the lock once settings are
		        // loaded, and the second test inside the lock stops two threads that both saw an
		        // empty cache from loading it twice. An empty collection counts as not loaded, so
		        // it is fetched again on the next read.
		        if (settings == null || settings.Count == 0)
		        {
			        lock (this)
			        {
				        if (settings == null || settings.Count == 0)
				        {
					        settings = GeneralCommands.Settings;
				        }
			        }
		        }
		        return settings;
	        }
        }

        #endregion properties

        #region IGeneralLogic Members

        public long ServerID
        {
            get
            {
                // Zero marks the details as not loaded, so if the stored row itself holds ServerID
                // 0 the details are read again on every access.
                if (serverID == 0)
                {
                    readServerDetails();
                }
                return serverID;
            }
        }

        public string ServerName
        {
            get
            {
                // Tests serverID rather than serverName because both fields are filled by the same
                // call.
                if (serverID == 0)
                {
                    readServerDetails();
                }
                return serverName;
            }
        }

        public long SystemGroupID
        {
            get
            {
                // Derived from the server ID; for example, ServerID 100 gives SystemGroupID 101.
                return ServerID + 1;
            }
        }

        public long DefaultAccountID
        {
            get
            {
                return CommonSessionInfo.GetThreadSession().AccountID;
            }
        }

        public List<SystemSettingsKey> ReadSystemSettings()
        {
	        return GeneralCommands.ReadSystemSettings();
        }

        public bool WriteSystemSettings(List<SystemSettingsKey> settings)
        {
	        // Null or empty input returns false before any connection is opened.
	        if (settings == null || settings.Count == 0)
	        {
				return false;
	        }

	        bool result;
	        using (var connectionContext = ConnectionContext.Current)
	        {
				connectionContext.Open();
				connectionContext.BeginTransaction("WriteSystemSettings");
				try 
				{
					result = GeneralCommands.WriteSystemSettings(settings);
					// Usage logging runs inside the same transaction, so if it throws, the
					// settings write is rolled back as well.
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.WritingSystemSettings, 0, JSONHelper.ToJSON(settings));
					connectionContext.Commit();
				} 
				catch 
				{
					if(connectionContext.InTransaction)
						connectionContext.Rollback();
					throw;
				} 
				finally 
				{
					connectionContext.Close(); 
				}
	        }
	        // Reached only after a successful commit; when an exception is rethrown, the server
	        // settings cache is left as it was.
	        GlobalSettings.ServerSettings.Clear();
	        return result;
        }

        #endregion

		#region methods

		private void readServerDetails()
		{
			ServerDetailsDataSet ds = GeneralCommands.GetServerDetails();
			// Takes the first row only; an empty table makes Rows[0] throw.
			ServerDetailsDataSet.ABServerDetailsRow row = (ServerDetailsDataSet.ABServerDetailsRow)ds.ABServerDetails.Rows[0];
			this.serverID = row.ServerID;
			this.serverName = row.ServerName;
		}

		#endregion


	}
}
