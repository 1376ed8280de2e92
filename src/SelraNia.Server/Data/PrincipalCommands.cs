/*
 * Wraps the SQL stored procedures that read and change principals: their properties, folders,
 * group membership, access rights, delegates, settings and manager/employee links. It also reads
 * name tokens from Active Directory through an OLE DB query. Nearly every method follows one
 * pattern. A static CommandPool field is null until the first call, which builds the SqlCommand
 * and its parameters and stores the pool. Each call then borrows a PooledCommand inside a using
 * block and hands it to CommandUtils with its argument values. HandleUpdatePrincipalDetails and
 * CreatePoolUpdatePrincipal are meant to be used together: one builds the argument table, the
 * other declares the matching parameters of the update procedure.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Data.OleDb;
using SelraNia.Common;
using SelraNia.Common.Types;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Helpers;
using SelraNia.Common.Utilities;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Data
{
	/// <summary>
	/// Has only static members, so the pools it builds are shared by every caller in the process
	/// for its whole lifetime.
	/// </summary>
	public class PrincipalCommands:BaseCommands
	{
		/// <summary>
		/// Directory query template. {0} is the column list, {1} the domain and {2} the email, and
		/// {2} is used three times. The domain and email sit inside single quotes, which is why
		/// GetFormattedNameTokens passes both through EscapeQueryValue before formatting.
		/// </summary>
		const string ldapCommand = "SELECT {0} FROM 'LDAP://{1}' WHERE mail='{2}' OR proxyAddresses='smtp:{2}' OR legacyExchangeDN='{2}'";
		
		/// <summary>
		/// Built on the first SetProperties call and reused by every later call.
		/// </summary>
		static CommandPool poolSetProperties;
		/// <summary>
		/// Stores a principal's settings by serializing the collection with ToXml and sending the
		/// text as one VarChar(8000) parameter.
		/// </summary>
		public static void SetProperties(long principalID, SettingsCollection properties)
		{
			if (poolSetProperties == null)
			{
				SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[" + "PrincipalSetProperties"  + "]";
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				
				// Return-value slot declared ahead of the inputs; the values given to CommandUtils
				// follow the order of the input parameters added after it.
				cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
				cmd.Parameters.Add(new SqlParameter("@principalID", System.Data.SqlDbType.BigInt, 8));
				cmd.Parameters.Add(new SqlParameter("@properties", System.Data.SqlDbType.VarChar, 8000));

				poolSetProperties = new CommandPool("PrincipalSetProperties", cmd);
			}
			using (PooledCommand myCmd = poolSetProperties.GetCommand())
			{
				// Arguments follow the order of the declared inputs: principal ID first, then the
				// XML text.
				CommandUtils.ExecuteNonQuery(myCmd, principalID, properties.ToXml());
			}
		}


		static CommandPool poolGetFolders;
		/// <summary>
		/// Fills the IDS table of a new EntityIDDataSet with the procedure's result rows and
		/// returns the set to the caller.
		/// </summary>
		public static EntityIDDataSet GetFolders(long principalID)
		{
			if (poolGetFolders == null)
			{
				SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[" + "PrincipalGetFolders"  + "]";
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				
				cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
				cmd.Parameters.Add(new SqlParameter("@principalID", System.Data.SqlDbType.BigInt, 8));

				poolGetFolders = new CommandPool("PrincipalGetFolders", cmd);
			}
			using (PooledCommand myCmd = poolGetFolders.GetCommand())
			{
				EntityIDDataSet set = new EntityIDDataSet();
				CommandUtils.ExecuteQuery(myCmd, set.IDS, principalID);
				return set;
			}
		}


		static CommandPool poolGetDirtyCountByFolder;
		/// <summary>
		/// Takes a user and an account ID and returns the procedure's rows in an EntityIDDataSet,
		/// in the same way as GetFolders.
		/// </summary>
		public static EntityIDDataSet GetDirtyCountByFolder(long userID, long accountID)
		{
			if (poolGetDirtyCountByFolder == null)
			{
				SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[" + "PrincipalGetDirtyCountByFolder"  + "]";
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				
				cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
				cmd.Parameters.Add(new SqlParameter("@userID", System.Data.SqlDbType.BigInt, 8));
				cmd.Parameters.Add(new SqlParameter("@accountID", System.Data.SqlDbType.BigInt, 8));

				poolGetDirtyCountByFolder = new CommandPool("PrincipalGetDirtyCountByFolder", cmd);
			}
			using (PooledCommand myCmd = poolGetDirtyCountByFolder.GetCommand())
			{
				EntityIDDataSet set = new EntityIDDataSet();
				// The user ID comes before the account ID, matching the order in which @userID and
				// @accountID were declared.
				CommandUtils.ExecuteQuery(myCmd, set.IDS, userID, accountID);
				return set;
			}
		}



		/// <summary>
		/// Two separate pools, because the direct and the nested lookups call different stored
		/// procedures with the same single parameter.
		/// </summary>
		static CommandPool poolGetContainingGroups, poolGetContainingGroupsNested;
		/// <summary>
		/// alsoNested chooses the procedure: true runs PrincipalGetContainingGroupsNested and false
		/// runs PrincipalGetContainingGroups. Each branch builds its own pool the first time it is
		/// taken, so one pool can exist while the other is still null.
		/// </summary>
		public static EntityIDDataSet GetContainingGroups(long principalID, bool alsoNested)
		{
			if (alsoNested)
			{
				if (poolGetContainingGroupsNested == null)
				{
					SqlCommand cmd = CustomSqlCommand();
					cmd.CommandText = "dbo.[" + "PrincipalGetContainingGroupsNested"  + "]";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					
					cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
					cmd.Parameters.Add(new SqlParameter("@principalID", System.Data.SqlDbType.BigInt, 8));

					poolGetContainingGroupsNested = new CommandPool("PrincipalGetContainingGroupsNested", cmd);
				}
				using (PooledCommand myCmd = poolGetContainingGroupsNested.GetCommand())
				{
					EntityIDDataSet set = new EntityIDDataSet();
					CommandUtils.ExecuteQuery(myCmd, set.IDS, principalID);
					return set;
				}
			}
			else
			{
				if (poolGetContainingGroups == null)
				{
					SqlCommand cmd = CustomSqlCommand();
					cmd.CommandText = "dbo.[" + "PrincipalGetContainingGroups"  + "]";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					
					cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
					cmd.Parameters.Add(new SqlParameter("@principalID", System.Data.SqlDbType.BigInt, 8));

					poolGetContainingGroups = new CommandPool("PrincipalGetContainingGroups", cmd);
				}
				using (PooledCommand myCmd = poolGetContainingGroups.GetCommand())
				{
					EntityIDDataSet set = new EntityIDDataSet();
					CommandUtils.ExecuteQuery(myCmd, set.IDS, principalID);
					return set;
				}

			}
		}

		static CommandPool poolSetAcessRights;

        /// <summary>
        /// Sends four values to PrincipalSetAccessRights: the principal, the principal receiving
        /// rights, the rights enum (declared as Int) and the removeFromRelatedObjects bit. Nothing
        /// is returned to the caller.
        /// </summary>
        public static void SetAccessRights(long principalID, long principalIDWithRights, 
            UserAccessRightsEnum accessRights, bool removeFromRelatedObjects)
		{
			if (poolSetAcessRights == null)
			{
				SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[" + "PrincipalSetAccessRights"  + "]";
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				
				cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
				cmd.Parameters.Add(new SqlParameter("@principalID", System.Data.SqlDbType.BigInt, 8));
				cmd.Parameters.Add(new SqlParameter("@principalIDWithRights", System.Data.SqlDbType.BigInt, 8));
				cmd.Parameters.Add(new SqlParameter("@accessRight", System.Data.SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@removeFromRelatedObjects", System.Data.SqlDbType.Bit, 1));

				poolSetAcessRights = new CommandPool("PrincipalSetAccessRights", cmd);
			}
			using (PooledCommand myCmd = poolSetAcessRights.GetCommand())
			{
                // The enum value is passed as it is; the @accessRight parameter was declared as
                // Int(4).
                CommandUtils.ExecuteNonQuery(myCmd, principalID, principalIDWithRights, accessRights, removeFromRelatedObjects);
			}
		}

		/// <summary>
		/// Responsible for building hashtable array (SP and SP parameters) from <code>PrincipalDetails</code>
		/// according to <code>DetailsMask</code> bitmap.
		/// </summary>
		/// <param name="details">The source <code>PrincipalDetails</code></param>
		/// <param name="emails">Out parameter ,the specified Principel emailsIf the details of the specified user were updated</param>
		/// <returns>the Parameters name and value array<code>Hashtable</code></returns>
		public static Hashtable HandleUpdatePrincipalDetails(PrincipalDetails details,out string[] emails)
		{
			// Keys are the parameter names of the PrincipalUpdate procedure declared in
			// CreatePoolUpdatePrincipal. @PrincipalID and @UpdateMask are never added here. Each
			// key is added at most once, so Hashtable.Add cannot meet a duplicate key.
			Hashtable args = new Hashtable();
			//If "Add" bit ,other processing is irrelevant
			if (details.DetailsMask != PrincipalDetailsValidFields.Add)
			{
				// Each block tests one bit of DetailsMask and adds only that field. Example: a
				// mask of Name | Owner yields exactly two entries, @PrincipalName with the trimmed
				// name and @OwnerID.
				if ((details.DetailsMask & PrincipalDetailsValidFields.Name) != 0)
				{
					// Trimmed before storing, so surrounding spaces never reach the procedure; a
					// null Name would throw here.
					args.Add("@PrincipalName", details.Name.Trim());					
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.Owner) != 0)
				{
					args.Add("@OwnerID", details.Owner);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.InheritsFrom) != 0)
				{
					args.Add("@InheritsFrom", details.InheritsFrom);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.NotifyNew) != 0)
				{
					args.Add("@NotifyNew", details.NotifyNew);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.NotifyModified) != 0)
				{
					args.Add("@NotifyModified", details.NotifyModified);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.NotifyClosed) != 0)
				{
					args.Add("@NotifyClosed", details.NotifyClosed);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.NotifyClosedByRecipient) != 0)
				{
					// The key is @NotifyClosedByRecipient but the value comes from
					// NotifyClosedByOtherRecipient.
					args.Add("@NotifyClosedByRecipient", details.NotifyClosedByOtherRecipient);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.NotifyAsCC) != 0)
				{
					args.Add("@NotifyAsCC", details.NotifyAsCC);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.NotifyTypes) != 0)
				{
					args.Add("@NotifyTypes", details.NotifyTypes);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.CanInviteGuest) != 0)
				{
					args.Add("@CanInviteGuest", details.CanInviteGuest);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.AllowChangeInheritFrom) != 0)
				{
					args.Add("@AllowChangeInheritFrom", details.AllowChangeInheritFrom);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.AddActivityOnMail) != 0)
				{
					args.Add("@AddActivityOnMail", details.AddActivityOnMail);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.DateFormat) != 0)
				{
					// Trimmed like the name; the matching parameter is VarChar(20).
					args.Add("@DateFormat", details.DateFormat.Trim());
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.AutoRefresh) != 0)
				{
					args.Add("@AutoRefresh", details.AutoRefresh);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.HideFutureTasks) != 0)
				{
					args.Add("@HideFutureTasks", details.HideFutureTasks);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.ShowFolders) != 0)
				{
					args.Add("@ShowFolders", details.ShowFolders);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.DaysInRecycle) != 0)
				{
					args.Add("@DaysInRecycle", details.DaysInRecycle);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.CopyFromParent) != 0)
				{
					args.Add("@CopyFromParent", details.CopyFromParent);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.AmPm) != 0)
				{
					args.Add("@AmPm", details.AmPm);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.TimeLeadingZero) != 0)
				{
					args.Add("@TimeLeadingZero", details.TimeLeadingZero);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.PublicReminderTaskCreatedByMe) != 0)
				{
					args.Add("@PublicReminderTaskCreatedByMe", details.PublicReminderTaskCreatedByMe);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.PrivateReminderTaskCreatedByMe) != 0)
				{
					args.Add("@PrivateReminderTaskCreatedByMe", details.PrivateReminderTaskCreatedByMe);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.PrivateReminderTaskIRecieve) != 0)
				{
					args.Add("@PrivateReminderTaskIRecieve", details.PrivateReminderTaskIRecieve);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.Interface) != 0)
				{
					// UserInterfaceEnum.None maps to a null value; any other member is sent as its
					// enum name, since the @Interface parameter is VarChar(5).
					args.Add("@Interface", details.Interface == UserInterfaceEnum.None ? null : details.Interface.ToString());
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.MailFormat) != 0)
				{
					// Same mapping as the interface: MailFormatEnum.None becomes null, other
					// members become their names.
					args.Add("@MailFormat", details.MailFormat == MailFormatEnum.None ? null : details.MailFormat.ToString());
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.LdapID) != 0)
				{
					args.Add("@LdapID", details.LdapID);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.LdapTStamp) != 0)
				{
					args.Add("@LdapTStamp", details.LdapTStamp);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.SynchedAt) != 0)
				{
					args.Add("@SynchedAt", details.SynchedAt);
				}
				if ((details.DetailsMask & PrincipalDetailsValidFields.LdapFailures) != 0)
				{
					args.Add("@LdapFailures", details.LdapFailures);
				}
                if ((details.DetailsMask & PrincipalDetailsValidFields.ExchangeAddress) != 0)
                {
                    args.Add("@ExchangeAddress", details.ExchangeAddress);
                }
                if ((details.DetailsMask & PrincipalDetailsValidFields.MailNickname) != 0)
                {
                    args.Add("@MailNickname", details.MailNickname);
                }
                if ((details.DetailsMask & PrincipalDetailsValidFields.Authentication) != 0)
                {
                    args.Add("@Authentication", details.Authentication);
                }
			}
			//Process emails
			emails = (details.DetailsMask & PrincipalDetailsValidFields.Emails) == 0 ? null : details.Emails;

			// Empty when DetailsMask equals Add alone, because the equality test skips every
			// field. If Add is combined with other bits, those other fields are still processed.
			return args;
		}


		static CommandPool poolGetDelegates;
		/// <summary>
		/// Returns the procedure's rows for the user as IDs in an EntityIDDataSet.
		/// </summary>
		public static EntityIDDataSet GetDelegates(long userID)
		{
			if (poolGetDelegates == null)
			{
				SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[" + "PrincipalGetDelegates"  + "]";
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				
				cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
				cmd.Parameters.Add(new SqlParameter("@userID", System.Data.SqlDbType.BigInt, 8));

				poolGetDelegates = new CommandPool("PrincipalGetDelegates", cmd);
			}
			using (PooledCommand myCmd = poolGetDelegates.GetCommand())
			{
				EntityIDDataSet set = new EntityIDDataSet();
				CommandUtils.ExecuteQuery(myCmd, set.IDS, userID);
				return set;
			}
		}
		static CommandPool poolGetDelegatedUsers;
        /// <summary>
        /// Unlike GetDelegates, fills the List table of an EntityNameDataSet, so rows carry names
        /// as well as IDs.
        /// </summary>
        public static EntityNameDataSet GetDelegatedUsers(long userID)
		{
			if (poolGetDelegatedUsers == null)
			{
				SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[" + "PrincipalGetDelegatedUsers"  + "]";
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				
				cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
				cmd.Parameters.Add(new SqlParameter("@userID", System.Data.SqlDbType.BigInt, 8));

				poolGetDelegatedUsers = new CommandPool("PrincipalGetDelegatedUsers", cmd);
			}
			using (PooledCommand myCmd = poolGetDelegatedUsers.GetCommand())
			{
                EntityNameDataSet set = new EntityNameDataSet();
				CommandUtils.ExecuteQuery(myCmd, set.List, userID);
				return set;
			}
		}

        static CommandPool poolUpdateSettings;
        /// <summary>
        /// Saves a client settings dataset through one call to PrincipalUpdateSettings. The account
        /// and user come from the thread's session, not from the dataset. The dataset needs at
        /// least one Documents row and one UI row, because row 0 of each is read without a check.
        /// </summary>
        public static void UpdateSettings(CSettingsDataSet settings)
		{
			if (poolUpdateSettings == null)
			{
				SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[" + "PrincipalUpdateSettings"  + "]";
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				
				cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
				cmd.Parameters.Add(new SqlParameter("@accountID", System.Data.SqlDbType.BigInt, 8));
				cmd.Parameters.Add(new SqlParameter("@userID", System.Data.SqlDbType.BigInt, 8));
				
				// VarChar(5) interface slot, filled from settings.UI[0].Language in the call
				// below.
				cmd.Parameters.Add(new SqlParameter("@interface", System.Data.SqlDbType.VarChar, 5));
				
				cmd.Parameters.Add(new SqlParameter("@copyFromParent", System.Data.SqlDbType.Bit, 1));
				cmd.Parameters.Add(new SqlParameter("@taskTemplate", System.Data.SqlDbType.BigInt, 8));
				cmd.Parameters.Add(new SqlParameter("@decisionTemplate", System.Data.SqlDbType.BigInt, 8));
				cmd.Parameters.Add(new SqlParameter("@meetingTemplate", System.Data.SqlDbType.BigInt, 8));
				
				// Receives the OptionsFlags value built from the document row's task and meeting
				// switches.
				cmd.Parameters.Add(new SqlParameter("@optionFlags", System.Data.SqlDbType.Int, 4));

				cmd.Parameters.Add(new SqlParameter("@publicReminder", System.Data.SqlDbType.Int, 4));
				cmd.Parameters.Add(new SqlParameter("@privateReminderToMe", System.Data.SqlDbType.Int, 4));
				cmd.Parameters.Add(new SqlParameter("@privateReminderFromMe", System.Data.SqlDbType.Int, 4));

				cmd.Parameters.Add(new SqlParameter("@delegatePrivacy", System.Data.SqlDbType.Int, 4));
				
				cmd.Parameters.Add(new SqlParameter("@recycleDisplayDays", System.Data.SqlDbType.Int, 4));
				
				cmd.Parameters.Add(new SqlParameter("@roleFilter", System.Data.SqlDbType.Int, 4));
				// Receives the selected statuses as one array string, or DBNull when every status
				// is selected.
				cmd.Parameters.Add(new SqlParameter("@statusFilterArr", System.Data.SqlDbType.VarChar, 500));
                cmd.Parameters.Add(new SqlParameter("@workOffline", System.Data.SqlDbType.Bit));

				cmd.Parameters.Add(new SqlParameter("@useHTMLEditor", System.Data.SqlDbType.Bit));
                cmd.Parameters.Add(new SqlParameter("@emailNotificationOptions", System.Data.SqlDbType.Int));
                cmd.Parameters.Add(new SqlParameter("@notificationEmailAddress", System.Data.SqlDbType.VarChar, 256));
				cmd.Parameters.Add(new SqlParameter("@dateFormat", System.Data.SqlDbType.VarChar, 20));
				poolUpdateSettings = new CommandPool("PrincipalUpdateSettings", cmd);
			}
			// Only the first Documents row is used; an empty table throws here.
			CSettingsDataSet.DocumentsRow doc = settings.Documents[0];
			// One entry per status filter row, holding the StatusEnum name of its numeric Status
			// value.
			string[] statuses = new string[settings.StatusFilter.Rows.Count];
			for (int i = 0; i < settings.StatusFilter.Count; i++)
			{
				statuses[i] = ((StatusEnum)settings.StatusFilter[i].Status).ToString();
			}

			// ORs one bit per true column into a single int. Example: TaskOwnerCanClose and
			// TaskOwnerCanReject true, all others false, gives exactly those two bits. The
			// MeetingDistributionCanEditDistribution column sets the
			// MeetingDontAddDistributionListToToList bit.
			OptionsFlags opt = (OptionsFlags)((doc.TaskOwnerCanClose? (int)OptionsFlags.TaskOwnerCanClose : 0)
				| (doc.TaskOwnerCanEditCC ? (int)OptionsFlags.TaskOwnerCanEditCC : 0)
				| (doc.TaskOwnerCanForward ? (int)OptionsFlags.TaskOwnerCanForward  : 0)
				| (doc.TaskOwnerCanReject ? (int)OptionsFlags.TaskOwnerCanReject : 0)
				| (doc.TaskDontCopySubjectFromParent ? (int)OptionsFlags.TaskDontCopySubjectFromParent : 0)
				| (doc.MeetingDistributionCanEditDistribution ? (int)OptionsFlags.MeetingDontAddDistributionListToToList : 0));
			
			// Two privacy switches folded into one flag value; both false gives zero.
			DelegatePrivacyFlags dp = (doc.PrivacyMyDelegates ? DelegatePrivacyFlags.MyDelegates : 0) 
				| (doc.PrivacyRecipientDelegates ? DelegatePrivacyFlags.RecipientDelegates : 0);

            string notificationEmail;
            // Resolves the notification options and address with the rules of
            // GetEmailNotificationOptions, which also reads the thread session.
            EmailNotificationOptionsEnum opts = GetEmailNotificationOptions(settings, out notificationEmail);
			
			using (PooledCommand poolcmd = poolUpdateSettings.GetCommand())
			{
				// Values follow the declared parameter order. Templates of zero or less are sent
				// as DBNull. CopyParentVals becomes 1 or 0. The status array becomes DBNull when
				// its length equals ALL_TASK_FILTER_STATUSES. Example: with every status selected
				// the count matches and null is stored; with one status missing, the joined array
				// is sent. WorkOffline falls back to false when UserDetails has no rows.
				CommandUtils.ExecuteNonQuery(poolcmd, CommonSessionInfo.GetThreadSession().AccountID, 
					CommonSessionInfo.GetThreadSession().UserID, settings.UI[0].Language,
					doc.CopyParentVals ? 1 : 0, doc.TaskTemplate <= 0 ? DBNull.Value : (object)doc.TaskTemplate,
					doc.DecisionTemplate <= 0 ? DBNull.Value : (object)doc.DecisionTemplate,
					doc.MeetingTemplate <= 0 ? DBNull.Value : (object)doc.MeetingTemplate,
					(int)opt, doc.ReminderRecipientHours, doc.ReminderSelfTasksToMeHours, doc.ReminderSelfTasksFromMeHours,
					(int)dp, doc.RecycleDisplayDays,
					doc.RoleFilter,
					statuses.Length == SelraNia.Common.Entities.Principal.ALL_TASK_FILTER_STATUSES.Length ? DBNull.Value : (object)DataUtil.GetDBArray(statuses),
					settings.UserDetails.Count > 0 ? settings.UserDetails[0].WorkOffline : false,
					settings.UI[0].UseHTMLEditor,
					opts, notificationEmail,
					settings.UI[0].DateFormat);
			}
		}

		static CommandPool poolPrincipalsByEmail;
		/// <summary>
		/// Looks up principals for an email address and returns their IDs in an EntityIDDataSet.
		/// </summary>
		public static EntityIDDataSet PrincipalsByEmail(string email)
		{
			if (poolPrincipalsByEmail == null)
			{
				SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[" + "PrincipalsByEmail" + "]";
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				
				cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
				// The @email parameter is VarChar(63).
				cmd.Parameters.Add(new SqlParameter("@email", System.Data.SqlDbType.VarChar, 63));
				
				poolPrincipalsByEmail = new CommandPool("PrincipalsByEmail", cmd);
			}
			using (PooledCommand myCmd = poolPrincipalsByEmail.GetCommand())
			{
				EntityIDDataSet set = new EntityIDDataSet();
				CommandUtils.ExecuteQuery(myCmd, set.IDS, email);
				return set;
			}
		}

		static CommandPool poolSetDelegates;
		/// <summary>
		/// Gives a list of delegates the same access rights on a principal in one procedure call.
		/// </summary>
		public static void SetDelegates(long principalID, long[] principalIDWithRights, 
			UserAccessRightsEnum accessRights)
		{
			// At least one of the View, Create or Update bits must be set. A value with none of
			// them, such as zero, throws before any database work is done.
			if ((accessRights & UserAccessRightsEnum.View) == 0 &&
				(accessRights & UserAccessRightsEnum.Create) == 0 &&
				(accessRights & UserAccessRightsEnum.Update) == 0)
				throw new Exception("Illegal delegate right was set");
			if (poolSetDelegates == null)
			{
				SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[" + "PrincipalSetDelegates"  + "]";
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				
				cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
				cmd.Parameters.Add(new SqlParameter("@principalID", System.Data.SqlDbType.BigInt, 8));
				// The delegate IDs travel as one Text value rather than one parameter per ID.
				cmd.Parameters.Add(new SqlParameter("@delegateIDs", System.Data.SqlDbType.Text));
				cmd.Parameters.Add(new SqlParameter("@accessRight", System.Data.SqlDbType.Int, 4));

				poolSetDelegates = new CommandPool("PrincipalSetDelegates", cmd);
			}
			using (PooledCommand myCmd = poolSetDelegates.GetCommand())
			{
				// DataUtil.GetDBArray turns the ID array into the single value bound to
				// @delegateIDs.
				CommandUtils.ExecuteNonQuery(myCmd, principalID, DataUtil.GetDBArray(principalIDWithRights), accessRights);
			}
		}

		/// <summary>
		/// Create PrincipalUpdate Command
		/// </summary>
		/// <returns></returns>
		public static CommandPool CreatePoolUpdatePrincipal()
		{
			SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[" + "PrincipalUpdate"  + "]";
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				
				cmd.Parameters.Add(new SqlParameter("@PrincipalID", System.Data.SqlDbType.BigInt));

				cmd.Parameters.Add(new SqlParameter("@PrincipalName", System.Data.SqlDbType.NVarChar, 255));
				cmd.Parameters.Add(new SqlParameter("@OwnerID", System.Data.SqlDbType.BigInt));
                cmd.Parameters.Add(new SqlParameter("@InheritsFrom", System.Data.SqlDbType.BigInt));
				cmd.Parameters.Add(new SqlParameter("@NotifyNew", System.Data.SqlDbType.Bit));
				cmd.Parameters.Add(new SqlParameter("@NotifyModified", System.Data.SqlDbType.Bit));

				cmd.Parameters.Add(new SqlParameter("@NotifyClosed", System.Data.SqlDbType.Bit));
				cmd.Parameters.Add(new SqlParameter("@NotifyClosedByRecipient", System.Data.SqlDbType.Bit));
				cmd.Parameters.Add(new SqlParameter("@NotifyAsCC", System.Data.SqlDbType.Bit));
				cmd.Parameters.Add(new SqlParameter("@NotifyTypes", System.Data.SqlDbType.VarChar, 50));
				cmd.Parameters.Add(new SqlParameter("@CanInviteGuest", System.Data.SqlDbType.Bit));
                cmd.Parameters.Add(new SqlParameter("@AllowChangeInheritFrom", System.Data.SqlDbType.Bit));
				cmd.Parameters.Add(new SqlParameter("@AddActivityOnMail", System.Data.SqlDbType.Bit));

				cmd.Parameters.Add(new SqlParameter("@DateFormat", System.Data.SqlDbType.VarChar, 20));

				cmd.Parameters.Add(new SqlParameter("@AutoRefresh", System.Data.SqlDbType.Int));

				cmd.Parameters.Add(new SqlParameter("@HideFutureTasks", System.Data.SqlDbType.Bit));

				cmd.Parameters.Add(new SqlParameter("@ShowFolders", System.Data.SqlDbType.Bit));

				cmd.Parameters.Add(new SqlParameter("@DaysInRecycle", System.Data.SqlDbType.Int));

				cmd.Parameters.Add(new SqlParameter("@CopyFromParent", System.Data.SqlDbType.Bit));
				

				cmd.Parameters.Add(new SqlParameter("@AmPm", System.Data.SqlDbType.Bit));
				cmd.Parameters.Add(new SqlParameter("@TimeLeadingZero", System.Data.SqlDbType.Bit));
	

				cmd.Parameters.Add(new SqlParameter("@PublicReminderTaskCreatedByMe", System.Data.SqlDbType.Int));
				cmd.Parameters.Add(new SqlParameter("@PrivateReminderTaskCreatedByMe", System.Data.SqlDbType.Int));
				cmd.Parameters.Add(new SqlParameter("@PrivateReminderTaskIRecieve", System.Data.SqlDbType.Int));

				cmd.Parameters.Add(new SqlParameter("@Interface", System.Data.SqlDbType.VarChar, 5));

				cmd.Parameters.Add(new SqlParameter("@MailFormat", System.Data.SqlDbType.VarChar, 50));

				cmd.Parameters.Add(new SqlParameter("@LdapID", System.Data.SqlDbType.VarChar, 255));
				cmd.Parameters.Add(new SqlParameter("@LdapTStamp", System.Data.SqlDbType.Int));
				cmd.Parameters.Add(new SqlParameter("@SynchedAt", System.Data.SqlDbType.DateTime));

				cmd.Parameters.Add(new SqlParameter("@LdapFailures", System.Data.SqlDbType.Int));
                cmd.Parameters.Add(new SqlParameter("@ExchangeAddress", System.Data.SqlDbType.NVarChar, 256));
                cmd.Parameters.Add(new SqlParameter("@MailNickname", System.Data.SqlDbType.NVarChar, 256));

				// @UpdateMask sits between @MailNickname and @Authentication in the declaration
				// order.
				cmd.Parameters.Add(new SqlParameter("@UpdateMask", System.Data.SqlDbType.BigInt));

                cmd.Parameters.Add(new SqlParameter("@Authentication", System.Data.SqlDbType.Int));

				return new CommandPool ("PrincipalUpdate", cmd);
		}

		/// <summary>
		/// OLE DB data access object for the Active Directory database, created on the first
		/// GetFormattedNameTokens call and reused afterwards.
		/// </summary>
		private static SelraNia.Common.Utilities.GenericDal adDal;
		/// <summary>
		/// Get the email name, date format, etc. of the user
		/// referrs to the corresponding fields in his Active
		/// Directory account.
		/// </summary>
		/// <param name="tokensCsv">list of the tokens to return</param>
		/// <param name="domain">domain</param>
		/// <param name="email">email</param>
		/// <returns>Tokens values</returns>
		public static NameValueCollection GetFormattedNameTokens(
			string tokensCsv, string domain, string email)
		{
			if (adDal == null)
			{
				adDal = new GenericDal(GlobalSettings.DBS.ActiveDirectory, DataProvider.OLEDB);
			}

			NameValueCollection result = new NameValueCollection();
			// The domain and email are escaped before they go into the quoted positions of the
			// template; tokensCsv is inserted as given.
			string sql = String.Format(ldapCommand, tokensCsv, EscapeQueryValue(domain), EscapeQueryValue(email));
			OleDbDataReader rdr = null;
			try
			{
				rdr = (OleDbDataReader)adDal.ExecuteReader(sql);
				while (rdr.Read())
				{
					for (int i = 0; i < rdr.FieldCount; i++)
					{
						// Each value is stored through ToString, so the collection holds only
						// strings.
						result[rdr.GetName(i)] = rdr[i].ToString();
					}
				}
			}
			catch (Exception ex)
			{
				// The original exception is logged here. The one thrown carries only a fixed
				// message and does not wrap it.
				Log.GetLog().Error("GetFormattedNameTokens failed.", ex);
				throw new Exception("Failed to query ActiveDirectory for formatted name tokens.");
			}
			finally
			{
				// Runs on success and failure alike; the null check covers ExecuteReader throwing
				// before a reader exists.
				if (rdr != null)
					rdr.Close();
			}
			return result;
		}

		/// <summary>
		/// Doubles every single quote so a value stays inside its quoted literal. Example: a'b
		/// becomes a''b. A null value is returned as null.
		/// </summary>
		private static string EscapeQueryValue(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		private static CommandPool poolHasCrossDataSearch;
		/// <summary>
		/// Reports whether an account has cross-data search, using the procedure's return value
		/// rather than a result set.
		/// </summary>
		public static Boolean HasCrossDataSearch(long accountID)
		{
			if (poolHasCrossDataSearch == null)
			{
				SqlCommand cmd = CustomSqlCommand();
				cmd.CommandText = "dbo.[HasCrossDataSearch]";
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), String.Empty, DataRowVersion.Current, null));
				cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@accountID", System.Data.SqlDbType.BigInt));

				poolHasCrossDataSearch = new CommandPool("HasCrossDataSearch", cmd);
			}
			using (PooledCommand myCmd = poolHasCrossDataSearch.GetCommand())
			{
				// Run as a non-query; the answer is then read from the @RETURN_VALUE parameter.
				CommandUtils.ExecuteNonQuery(myCmd, accountID);
				// True only when the return value is exactly 1; any other number gives false.
				return ((int)myCmd.Parameters["@RETURN_VALUE"].Value == 1);
			}
		}
		private static CommandPool poolAddManager;
		/// <summary>
		/// From here on, commands come from CommandHelper.GetCommand by procedure name instead of
		/// declaring their parameters in this class.
		/// </summary>
		public static void AddManager(long principalID,long managerID)
		{
			if (poolAddManager == null)
			{
				SqlCommand cmd = CommandHelper.GetCommand("PrincipalAddManager");
				poolAddManager = new CommandPool("PrincipalAddManager", cmd);
			}
			using (PooledCommand myCmd = poolAddManager.GetCommand())
			{
				// Passes the principal first and the manager second.
				CommandUtils.ExecuteNonQuery(myCmd, principalID, managerID);
			}
		}
		private static CommandPool poolAddEmployee;
		public static void AddEmployee(long principalID, long employeeID)
		{
			if (poolAddEmployee == null)
			{
				SqlCommand cmd = CommandHelper.GetCommand("PrincipalAddEmployee");
				poolAddEmployee = new CommandPool("PrincipalAddEmployee", cmd);
			}
			using (PooledCommand myCmd = poolAddEmployee.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(myCmd, principalID, employeeID);
			}
		}
		private static CommandPool poolRemoveManager;
		/// <summary>
		/// Calls RemoveManager with a null manager ID, so the same pool and procedure are used.
		/// </summary>
		public static void RemoveManagers(long principalID)
		{
			RemoveManager(principalID, null);
		}
		/// <summary>
		/// managerID is nullable so RemoveManagers can share this path; the value is handed to
		/// CommandUtils as it is, null included.
		/// </summary>
		public static void RemoveManager(long principalID,long? managerID)
		{
			if (poolRemoveManager == null)
			{
				SqlCommand cmd = CommandHelper.GetCommand("PrincipalRemoveManager");
				poolRemoveManager = new CommandPool("PrincipalRemoveManager", cmd);
			}
			using (PooledCommand myCmd = poolRemoveManager.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(myCmd, principalID, managerID);
			}
		}
		private static CommandPool poolRemoveEmployee;
		/// <summary>
		/// Calls RemoveEmployee with a null employee ID and shares its pool.
		/// </summary>
		public static void RemoveEmployees(long principalID)
		{
			RemoveEmployee(principalID, null);
		}
		/// <summary>
		/// Mirrors RemoveManager for the employee side, taking a nullable employee ID.
		/// </summary>
		public static void RemoveEmployee(long principalID, long? employeeID)
		{
			if (poolRemoveEmployee == null)
			{
				SqlCommand cmd = CommandHelper.GetCommand("PrincipalRemoveEmployee");
				poolRemoveEmployee = new CommandPool("PrincipalRemoveEmployee", cmd);
			}
			using (PooledCommand myCmd = poolRemoveEmployee.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(myCmd, principalID, employeeID);
			}
		}
		
		private static CommandPool poolIsManagerOf;
		/// <summary>
		/// Single-employee form; it wraps the ID in a one-element array and delegates, so both
		/// overloads share one pool.
		/// </summary>
		public static Boolean IsManagerOf(Int64 managerID, Int64 employeeID, out EntityIDDataSet entities) 
        { 
            return IsManagerOf(managerID, new long[] { employeeID }, out entities);
        }
		/// <summary>
		/// Sends the manager ID and the employee IDs as one array value. It fills the out dataset
		/// with the result rows and returns true only when parameter 0 holds 1 after execution.
		/// </summary>
		public static Boolean IsManagerOf(Int64 managerID, Int64[] employeeIDs, out EntityIDDataSet entities)
		{
			if (poolIsManagerOf == null)
			{
				SqlCommand cmd = CommandHelper.GetCommand("IsManagerOf");
				poolIsManagerOf = new CommandPool("IsManagerOf", cmd);
			}
			using (PooledCommand myCmd = poolIsManagerOf.GetCommand())
			{
				// Created before the query runs, so the out argument is assigned even if
				// ExecuteQuery throws.
				entities = new EntityIDDataSet(); 
				CommandUtils.ExecuteQuery(myCmd, entities.IDS, managerID, DataUtil.GetDBArray(employeeIDs));
				return (int)myCmd.Parameters[0].Value == 1;
			}
		}
		private static CommandPool poolIsEmployeeOf;
        /// <summary>
        /// Single-manager form; it wraps the ID in a one-element array and delegates to the array
        /// overload.
        /// </summary>
        public static Boolean IsEmployeeOf(Int64 employeeID, Int64 managerID, out EntityIDDataSet entities) 
        {
            return IsEmployeeOf(employeeID, new long[] { managerID }, out entities);
        }
		/// <summary>
		/// Mirror of IsManagerOf with the roles swapped: the employee ID first, then the manager
		/// IDs as one array value. The result is read from parameter 0 in the same way.
		/// </summary>
		public static Boolean IsEmployeeOf(Int64 employeeID, Int64[] managerIDs, out EntityIDDataSet entities)
		{
			if (poolIsEmployeeOf == null)
			{
				SqlCommand cmd = CommandHelper.GetCommand("IsEmployeeOf");
				poolIsEmployeeOf = new CommandPool("IsEmployeeOf", cmd);
			}
			using (PooledCommand myCmd = poolIsEmployeeOf.GetCommand())
			{
				entities = new EntityIDDataSet();
				CommandUtils.ExecuteQuery(myCmd, entities.IDS, employeeID, DataUtil.GetDBArray(managerIDs));
                return (int)myCmd.Parameters[0].Value == 1;
			}
		}

        private static CommandPool poolSynchronizeDelegateFolders;
        /// <summary>
        /// Passes the principal and delegate IDs to the SynchronizeDelegatefolders procedure;
        /// nothing comes back to the caller.
        /// </summary>
        public static void SynchronizeDelegateFolders(long principalID, long delegateID)
        {
            if (poolSynchronizeDelegateFolders == null)
            {
                SqlCommand cmd = CommandHelper.GetCommand("SynchronizeDelegatefolders");
                poolSynchronizeDelegateFolders = new CommandPool("SynchronizeDelegatefolders", cmd);
            }
            using (PooledCommand myCmd = poolSynchronizeDelegateFolders.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(myCmd, principalID, delegateID);
            }
        }

        private static CommandPool poolSetDelegateNotificationOptions;
        /// <summary>
        /// Stores a delegate's notification options and address; the options are cast to int before
        /// being sent.
        /// </summary>
        public static void SetDelegateNotificationOptions(long principalID, long delegateID,
            EmailNotificationOptionsEnum options, string email)
        {
            if (poolSetDelegateNotificationOptions == null)
            {
                SqlCommand cmd = CommandHelper.GetCommand("SetDelegateNotificationOptions");
                poolSetDelegateNotificationOptions = new CommandPool("SetDelegateNotificationOptions", cmd);
            }
            using (PooledCommand myCmd = poolSetDelegateNotificationOptions.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(myCmd, principalID, delegateID, (int)options, email);
            }
        }
        /// <summary>
        /// Resolves the notification options for UpdateSettings. With no EmailNotification rows it
        /// returns None and a null email. Otherwise it uses only the first row and checks the
        /// client version of the thread session.
        /// </summary>
        public static EmailNotificationOptionsEnum GetEmailNotificationOptions(CSettingsDataSet settings, out string email)
        {
            email = null;
            EmailNotificationOptionsEnum opts = EmailNotificationOptionsEnum.None;
            if (settings.EmailNotification.Count > 0)
            {
                CSettingsDataSet.EmailNotificationRow r = settings.EmailNotification[0];
                CommonSessionInfo si = CommonSessionInfo.GetThreadSession();
                // Clients at or above VersionSupportsNewNotifications send the flags directly.
                // Older clients have their row converted by NotificationOptionsHelper.ToNew.
                if (si.ClientVersion >= NotificationOptionsHelper.VersionSupportsNewNotifications)
                {
                    opts = (EmailNotificationOptionsEnum)r.NotificationOptions;
                }
                else
                {
                    opts = NotificationOptionsHelper.ToNew(r, true);
                }
                // The address is copied only when the column is not null; otherwise email stays
                // null.
                if (!r.IsNotificatioEmailAddressNull())
                {
                    email = r.NotificatioEmailAddress;
                }
            }
            return opts;
        }

    }
}
