/*
 * Serves administrative requests. It searches users, adding accounts resolved from the search text
 * to the database results. It builds system alert emails and enqueues them as distribution events,
 * and it resets licence state, settings and caches on request. The constructor reads the user
 * types for directory synchronisation from server settings and falls back to regular users when
 * none parse. SendSystemAlert wraps CreateEmailEventArgs and the distribution queue, and turns any
 * failure into a false result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using SelraNia.Common.API;
using SelraNia.Common.Types;
using SelraNia.Common.Logging;
using SelraNia.Server.Logic.UserResolver;
using SelraNia.Common.DataSets;
using SelraNia.Server.Data;
using SelraNia.Common.Entities;
using SelraNia.Common.Config;
using SelraNia.Server.License;

namespace SelraNia.Server.Logic {
	public class AdminLogic :  IAdminLogic {

		/// <summary>
		/// User types from the SelraNia.ActiveDirectory SyncUserTypes setting; never empty after
		/// construction.
		/// </summary>
		private List<UserTypesEnum> syncUserTypes;
		private List<UserTypesEnum> orgSyncUserTypes;

		private sealed class SyncVariables {
			public const string SyncStartDate = "SyncStartDate";
			public const string SyncFinishDate = "SyncFinishDate";
			public const string OrgSyncStartDate = "OrgSyncStartDate";
			public const string OrgSyncFinishDate = "OrgSyncFinishDate";
		}

		public AdminLogic() {
			this.syncUserTypes = new List<UserTypesEnum>();
			// Expected as comma-separated integers cast to UserTypesEnum, for example "0,2".
			string userTypes = GlobalSettings.ServerSettings["SelraNia.ActiveDirectory"].AsString("SyncUserTypes");
			if (!string.IsNullOrEmpty (userTypes)) {
				// A bad item stops parsing there; items parsed before it are kept, so "1,x" leaves
				// one entry and the defaults below are skipped.
				try {
					string[] arr = userTypes.Split (',');
					foreach (string item in arr) {
						this.syncUserTypes.Add ((UserTypesEnum)int.Parse (item));
					}
				} catch (Exception e) {
					Log.GetLog ().Error (string.Format ("Failed to read '{0}' settings.", "SyncUserTypes"), e);
				}
			}

			// Covers a missing, empty or wholly unparseable setting.
			if (this.syncUserTypes.Count == 0) {
				this.syncUserTypes.Add (UserTypesEnum.RegularUser);
				this.syncUserTypes.Add (UserTypesEnum.RegularUserNoNotify);
			}

			this.orgSyncUserTypes = new List<UserTypesEnum>();
			this.orgSyncUserTypes.Add (UserTypesEnum.RegularUser);
			this.orgSyncUserTypes.Add (UserTypesEnum.Manager);
		}

		/// <summary>
		/// Any resolver failure is logged as a warning and returns null, which SearchUsers treats
		/// as no matches.
		/// </summary>
		private string[,] GetObjectEmailAddress(string searchString) {
			try
			{
				return NameResolver.Instance.GetObjectEmailAddress (searchString);
			}
			catch (Exception ex)
			{
				Log.GetLog().Warn("NameResolver.GetObjectEmailAddress failed.", ex);
			}
			return null;
		}

		public EntityNameDataSet SearchUsers(string searchString, bool showGroupMembers = false) {
			EntityNameDataSet result = AdminCommands.SearchUsers (searchString, showGroupMembers);
			//try to convert search text to account name
			string[,] emailAddressList = GetObjectEmailAddress(searchString );
			// GetUpperBound gives the last row index, so three resolved rows give 2 and the loop
			// runs i = 0..2; null gives -1 and skips the loop.
			int cnt = emailAddressList  == null ? -1 : emailAddressList.GetUpperBound(0);
			// Added on every call, even without matches, to hold the display name resolved for
			// each address.
			result.List.Columns.Add( "Name2", typeof( string ) );
			for (int i = 0 ; i <= cnt ; i++ )
			{
				string emailAddress = emailAddressList[i , 0 ];
				string displayName = emailAddressList[i , 1 ];
				if ( !string.IsNullOrEmpty( emailAddress ) )
				{
					long accountID = UserCommands.UserByEmail( emailAddress );
					// Zero means no account has that address; the system group is never added.
					if ( accountID != 0 && accountID != Group.SystemGroupID )
					{
						Principal principal = PrincipalCache.GetPrincipal( accountID );
						if ( principal != null )
						{
							// Accounts already returned by the database search keep their row, so
							// an account found both ways appears once.
							DataRow dr = result.List.FindByEntityID( accountID );
							if ( dr == null )
							{
								dr = result.List.Rows.Add( accountID, DBNull.Value , principal.PrincipalName );
								dr["Authentication"] = principal.Authentication;
								dr["Role"] = AccessControl.AccessController.Instance.GetRoleName(accountID);
								dr["Emails"] = String.Join(",", principal.Emails);
								if ( principal is User )
								{
									User user = principal as User;
									dr["Department"] = user.Department;
									dr["JobTitle"] = user.JobTitle;
									dr["UserType"] = user.UserType;
								}
								dr["Name2"] = displayName;
							}
							// Committing after each added row means the returned data set has no
							// pending changes.
							if ( result.HasChanges() )
							{
								result.AcceptChanges();
							}
						}
					}
				}
			}
			return result;
		}

		public EntityNameDataSet SearchUsers(string searchString, string department, List<UserTypesEnum> userTypeFilter, AuthenticationType authentication, List<string> roleFilter) {
			EntityNameDataSet result = AdminCommands.SearchUsers(searchString, department, userTypeFilter, authentication, roleFilter, false);
			return result;
		}

		public EntityNameDataSet SearchUsersByIDs(string membersString, bool showGroupMembers = false) {
			EntityNameDataSet result = AdminCommands.SearchUsersByIDs(membersString, showGroupMembers);
			return result;
		}

		public static DistributionEventArgs CreateEmailEventArgs(AlertDetails details)
		{
			// Recipients are replaced on the passed details object itself, so the caller also sees
			// the changed To.
			if ( SelraNia.Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings( "IsTestEnviorment", false ) )
			{
				Log.GetLog().Info("Changed alert recipients from " + details.To + " to system Email!" );
				details.To = SelraNia.Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings( "SystemEmail", "" );
			}

			byte[] argsBytes;
			// Details are serialised to bytes, then encoded as a string for ExtendedProperties.
			using ( MemoryStream memstr = new MemoryStream() ) {
				DitributionCommands.ArgsFormatter.Serialze<AlertDetails>( details, memstr );
				argsBytes = memstr.ToArray();
				memstr.Close();
			}

			DistributionEventArgs args = new DistributionEventArgs();

			var principal = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal(false, false);
			// Without a current principal the event is attributed to -1.
			long principalId = principal != null ? principal.PrincipalID : -1;
			args.PrincipalID = principalId;
            args.EntityID = 0;
            args.EventType = DistributionEventTypeEnum.SendEmailNoDoc;
            args.EntityType = DistributionEntityTypeEnum.SetPropertyArg;
            args.Mode = DistributionModeEnum.Immediate;
            // No principal recipients; the addresses travel in the serialised details.
            args.PrincipalsToSend = new long[0];
			args.ExtendedProperties = DitributionCommands.ArgsFormatter.BytesToString(argsBytes);
			return args;
		}

		public bool SendSystemAlert(string from, string to, string subject, string body) {
			AlertDetails alertDetails = new AlertDetails(from, to, subject, body);
			return SendSystemAlert(alertDetails);
		}

		public bool SendSystemAlert(AlertDetails details)
		{
			bool result = true;
			// Failures while building or enqueueing are logged and reported as false rather than
			// thrown.
			try {
				DistributionEventArgs args = CreateEmailEventArgs(details);
				SelraNia.Server.Data.DitributionCommands.AddDistribution(args);
			} catch ( Exception ex ) {
				Log.GetLog().Error("Failed to enqueue system alert.", ex);
                result = false;
			}
			return result;
		}

		public void ResetSystem(ResetOptions options) {
			// Each flag is tested on its own, so a combined value applies every selected reset:
			// licence, then settings, then caches.
			if (0 != (options & ResetOptions.ResetLicense)) {
				// Only marks the licence dirty; nothing is reloaded here.
				ServerLicense.Instance.IsDirty = true;
			}

			if (0 != (options & ResetOptions.ResetSettings)) {
				GlobalSettings.ServerSettings.Clear();
			}

			if (0 != (options & ResetOptions.ResetCaches)) {
				// Clears the per-account store of each of the ten caches.
				PrincipalCache.Wrapper.AccountCache.Clear();
				DocCache.Wrapper.AccountCache.Clear();
				ActivityCache.Wrapper.AccountCache.Clear();
				AttachmentCache.Wrapper.AccountCache.Clear();
				FolderCache.Wrapper.AccountCache.Clear();
				TemplateCache.Wrapper.AccountCache.Clear();
				FieldCache.Wrapper.AccountCache.Clear();
				LookupValueCache.Wrapper.AccountCache.Clear();
				SearchCache.Wrapper.AccountCache.Clear();
				ReportCache.Wrapper.AccountCache.Clear();
			}
		}
	}
}
