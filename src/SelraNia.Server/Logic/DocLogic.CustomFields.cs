using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Resources.Enums;
using SelraNia.Server.Archive;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Common.API;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.DocPreview;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities.Compressors;
using GlobalSettings = SelraNia.Common.Config.GlobalSettings;
using SelraNia.Common.Entities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using NPoco;
using SelraNia.Server.Data;
using TemplateField = SelraNia.Shared.Web.Common.Entities.Templates.Field;
using TemplateLookupValue = SelraNia.Shared.Web.Common.Entities.Templates.LookupValue;
using Messages = SelraNia.Shared.Resources.Messages;
using StatusEnum = SelraNia.Common.Types.StatusEnum;
using User = SelraNia.Common.Entities.User;
using AttachmentDetails = SelraNia.Common.Types.AttachmentDetails;
using SettingsKey = SelraNia.Common.Config.SettingsKey;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// Wraps all Doc related Business logic
	/// </summary>
    public partial class DocLogic : StandAloneLogic,IDocLogic
    {
		#region Get

        /// <summary>
        /// Retrieves document and related entities 
        /// </summary>
        /// <param name="docIDs"></param>
        public List<Doc> GetDocs(long[] docIDs)
        {
			CommonSessionInfo callerSessionInfo = CommonSessionInfo.GetThreadSession();
			using (Log.GetLog().AddWrapperText(callerSessionInfo.ToString()))
			{
				try
				{
					var docEntities = DocCache.GetDocs(docIDs);
					ArrayList actualIDs = new ArrayList();
					ArrayList idsToCheck = new ArrayList();

					if (docEntities != null)
					{
						var callerPrincipal = ((User)PrincipalCache.GetPrincipal(callerSessionInfo.AccountID));
						foreach (Doc doc in docEntities)
						{
							// Impersonators, owners and holders of Self or CC rights are let
							// through directly. Only the remaining docs go to the database view
							// check.
							if (!callerPrincipal.CanImpersonate && (!doc.IsOwner && !doc.HasRight((long)callerSessionInfo.AccountID ,DocRightsEnum.Self) && !doc.HasRight((long)callerSessionInfo.AccountID, DocRightsEnum.CC)))
							{
								idsToCheck.Add(doc.EntityID);
							}
							else
							{
								actualIDs.Add(doc.EntityID);
							}
						}
						EntityIDDataSet ids = null;
						if (idsToCheck.Count > 0)
						{
							ids = Server.Data.DocCommands.GetDocsCanView(callerSessionInfo.AccountID, idsToCheck);
							for (int i = 0; i < ids.IDS.Rows.Count; i++)
							{
								actualIDs.Add(ids.IDS[i].EntityID);
							}
						}

						long[] _actualIDs = new long[actualIDs.Count];
						actualIDs.CopyTo(_actualIDs);
						// The docs are fetched again with only the permitted IDs, so a doc that
						// failed the view check is never returned.
						docEntities = DocCache.GetDocs(_actualIDs);
						foreach(Doc entity in docEntities)
						{
							DocCustomFieldCollection customFieldCollection = entity.DocCustomFields;
							foreach(DocCustomField docCustomField in customFieldCollection)
							{
								DocDataSet recordData = ((DocDataSet)entity.Data);
								Field f = FieldCache.GetField(docCustomField.FieldID);

								bool viewAccess = f.HasRight(PrincipalCache.GetPrincipal(callerSessionInfo.AccountID), FieldAccessRightsEnum.Modify)
								|| f.HasRight(PrincipalCache.GetPrincipal(callerSessionInfo.AccountID), FieldAccessRightsEnum.Read)
								|| f.HasRight(PrincipalCache.GetPrincipal(callerSessionInfo.AccountID), FieldAccessRightsEnum.Write);

								// A field is hidden when the caller has none of Modify, Read or
								// Write, or when it is a private value that belongs to another
								// principal. A PrincipalID of 0 means the value is not tied to
								// anyone.
								if(!viewAccess || (docCustomField.PrincipalID != 0 && f.IsPrivate && callerSessionInfo.AccountID != docCustomField.PrincipalID))
								{
									DataRowCollection rows = recordData.Tables["ABCustomFields"].Rows;
									foreach(DataRow dRow in rows)
									{
										if((long)dRow["FieldID"] == docCustomField.FieldID)
										{
											dRow.Delete();
											// Only the first row with this FieldID is removed for
											// each custom field entry.
											break;
										}

									}

									// Accepting the changes drops the deleted rows from the table,
									// so callers never see them in the Deleted state.
									recordData.AcceptChanges();
								}
							}
						}
					
						return docEntities;
					}
					else
					{
						return null;
					}
						
				}
				catch (Exception e)
				{
					Log.GetLog().Error("GetDocs failed\n\tdocIDs: "					
						+ docIDs.ToString()
						, e);
					throw;
				}
			}
        }

		/// <summary>
		/// Sets or clears DirtyState
		/// </summary>
		/// <param name="docIDs"></param>
		public void SetAccountDirtyState (long[] docIDs, bool dirty)
		{
			Data.DocCommands.SetAccountDirtyState(docIDs, dirty);
		}

		/// <summary>
		/// Sets LastAccessDate for each doc,
		/// and reload docs to the cache
		/// </summary>
		/// <param name="docIDs"></param>
		public void DocsFirstAccessedByDelegate(long[] docIDs)
		{
			// calling this method only when working on delegate
			CommonSessionInfo callerSessionInfo = 
				CommonSessionInfo.GetThreadSession();
			// Equal account and user IDs mean the caller is acting as themselves, not as a
			// delegate.
			if (callerSessionInfo.AccountID == callerSessionInfo.UserID)
			{
				throw new LogicException(
					"DocsFirstAccessedByDelegate can be called only when working as a delegate", 
					ServerErrorCodes.InvalidOperation);
			}

			//saves changes to the DB
			Data.DocCommands.DocsFirstAccessedByDelegate(docIDs);

			//reload relevant cache
			DocCache.GetDocs(docIDs, true);
		}
		#endregion Get

		/// <summary>
		/// get all notes that are parents of docID and their creator is accountID
		/// </summary>
		/// <param name="accountID"></param>
		/// <param name="docID"></param>
		/// <returns></returns>
		public List<Doc> GetSubDocCreatedByMe(long accountID, long docID)
		{
			CommonSessionInfo callerSessionInfo = CommonSessionInfo.GetThreadSession();
			using (Log.GetLog().AddWrapperText(callerSessionInfo.ToString()))
			{
				try
				{
					EntityIDDataSet ids = Server.Data.DocCommands.GetSubDocCreatedByMe(docID, accountID);
					return DocCache.GetDocs(ids);
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception e)
				{
					Log.GetLog().Error("GetSubDocCreatedByMe failed\r\n\tdetails: " + docID, e);
					throw;
				}
			}
		}

		/// <summary>
		/// Retrieves a valid DocID for the given Doc reference.
		/// Doc references are not transacted, so mutiple Docs
		/// with same names can exist and the result is unpredictable
		/// </summary>
		public EntityIDDataSet DocIDsByReferences(string[] references)
		{
			// Null or empty input gives an empty dataset without a database call.
			if (references != null && references.Length > 0)
			{
				return Server.Data.DocCommands.DocIDsByReferences(references);
			}
			else
				return new EntityIDDataSet();
		}

		/// <summary>
		/// Set DocIDs deleted
		/// </summary>
		/// <param name="docIDs"></param>
		/// <param name="delete"></param>
        public void SetDocDeletedState(long accountID, long[] docIDs, bool delete)
		{
			// NULL_DATE clears the deleted state. Deletion is stamped with local time.
			DateTime deleteDate = delete ? DateTime.Now : Entity.NULL_DATE;
            DocCommands.SetDocDeletedState(accountID, docIDs, deleteDate);
			//reload relevant cache
			DocCache.GetDocs(docIDs, true);
        }

        /// <summary>
        /// Set the User Reminder of the User that is acting on the Doc
        /// </summary>
        public void UpdateUserReminders(long accountID, UserReminderDetails[] userReminders)
        {
            UserReminderDetails userReminder;

            for (int i = 0; i < userReminders.Length; i++)
            {
                userReminder = userReminders[i];
                DocCommands.UpdateUserReminders(userReminder);
            }
        }
	
		/// <summary>
		/// Gets Items breif information such as DocID, type and Status
		/// </summary>
		/// <param name="itemIDs"></param>
		/// <returns></returns>
		public ICollection<ItemBriefInfo> GetItemsBreifInfo(long[] itemIDs)
		{
			// Null input gives null. An empty array gives an empty list without a database call.
			if (itemIDs == null)
			{
				return null;
			}
			else if (itemIDs.Length == 0)
			{
				return new List<ItemBriefInfo>();
			}
			else
			{
				ICollection<ItemBriefInfo> items = Data.DocCommands.GetItemsBreifInfo(itemIDs);
				return items;
			}
		}

		/// <summary>
		/// Checks the permission and sends an email with DocPreviewHTML as the body
		/// Attachments are checked too.
		/// 
		/// If the caller should not to get a copy of the email then should not be in the to's
		/// and not in the cc's, since only to's and cc's users are extracted here
		/// </summary>
		public void SendItemByEmail(CDocDataSet item, SendEmailOptions options)
		{
			SendItemByEmail(item, options, null);
		}

		/// <summary>
		/// Checks the permission and sends an email with DocPreviewHTML as the body
		/// Attachments are checked too.
		/// 
		/// If the caller should not to get a copy of the email then should not be in the to's
		/// and not in the cc's, since only to's and cc's users are extracted here
		/// </summary>
		private void SendItemByEmail(CDocDataSet item, SendEmailOptions options, string recipients)
		{
			ExceptionHelper.ThrowIfArgumentEmpty(item, "item");

			// At least one TO user is required before any cache or archive work starts.
			if (item.GetTOUsersRows().Length == 0)
			{
			    throw new LogicException(ValidationError.NoRecipients, ServerErrorCodes.InvalidUser);
			}

			long docID = item.PrimaryDoc.DocID;

			// Doc.HasRight(accountID) relies on the item that is in the flow
			// and since this is an edit it must be refreshed...
			// Need to remove this item from cache and get it again...

			// Load doc settings...
			EntityIDDataSet ids = new EntityIDDataSet();
			ids.IDS.AddIDSRow(docID, item.PrimaryDoc.TStamp);

			//reload relevant cache
			DocCache.GetDocs(ids, true);

			Doc doc = DocCache.GetDoc(docID);

			if (doc.IsInRecycleFolder)
			{
				bool archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);

				// A recycled doc is moved back to the main database only when archiving is enabled
				// and an archive name is set.
				if (archiveEnabled)
				{
					string archiveName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");

					if (!string.IsNullOrWhiteSpace(archiveName))
					{
						ArchiveLogic.Modal.MoveToMainDB(docID);
					}
				}
			}

			// Check permission...
			if (!doc.CanViewDoc)
			{
			    throw new LogicException(Messages.Errors.ErrorNoPermission, ServerErrorCodes.Authorization);
			}

			CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();

			// Sends the email as ACCOUNT or the USER
			long from = EmailOptions.SendFromRealUser ? sessionInfo.UserID : sessionInfo.AccountID;
            Principal principal = PrincipalCache.GetPrincipal(from);
			// Prepare the email object...
			AlertDetails alert = new AlertDetails();

			// Get all principals that dont exist in the DB by there email address
			// if the user doesn't exist it will return a -1 as it's id so we need
			// to exchange the id to it's relative row(s)
			ResolveExistingUsers(item);

			// sender...
			alert.From = string.IsNullOrEmpty(recipients) ? principal.PrettyEmailAddress 
                : GlobalSettings.Logic.SettingsLogic.Read<string>(SettingsKey.EmailUserName);
			// ReplyTo...
			if (sessionInfo.AccountID != sessionInfo.UserID)
			{
                alert.ReplyTo = PrincipalCache.GetPrincipal(sessionInfo.UserID).PrettyEmailAddress;
			}
			// To's...
			alert.To = string.IsNullOrEmpty(recipients) ? CreateRecipientsList(item, false, 
				",", DocRightsEnum.Self) : recipients;
			// CC's...
			alert.CC = string.IsNullOrEmpty(recipients) ? CreateRecipientsList(item, false, ",", DocRightsEnum.CC) 
				: String.Empty;
			// Subject...
			alert.Subject = string.IsNullOrEmpty(recipients) ? item.PrimaryDoc.Subject : ServerStrings.RecipientRemoved;
			// Body...
			alert.Body = string.IsNullOrEmpty(recipients) ? item.PrimaryDoc.DescriptionHTML : 
				CDocPreview.HostPreview(item, PreviewHost.Email);

			// ----------------------------
			// Sets the attachments to be sent...
			foreach (CDocDataSet.AttachmentsRow att in item.Attachments)
			{
				// check valid row type...
				if (att.RowState != DataRowState.Deleted && Array.IndexOf<int>(emailAttachments, att.AttachType) != -1)
				{
					// Get data...
					string name = att.Name;
					// Saved attachments are read from storage and unsaved ones from the row
					// itself. Either may be compressed, and recipients get the raw bytes.
					byte[] data = (att.AttachID > 0) ? GlobalSettings.Logic.DocLogic.GetAttachmentData(att.AttachID) 
						: att.BinaryData;
					// check data is zipped and unzip if needed...
					if (ABCompressor.Instance.IsCompressed(data))
					{
						data = ABCompressor.Instance.Decompress(data);
					}
					// Add
					alert.Attachments.Add(new AttachmentDetails(name, data));
				}
			}
			// --------

			using (ConnectionContext c = ConnectionContext.Current)
			{
				try
				{
					c.Open();
					c.BeginTransaction("SendItemByEmail");

					// send email...
					bool sent = GlobalSettings.Logic.AdminLogic.SendSystemAlert(alert);

					// send copy to sender...
					if (sent && EmailOptions.SendCopyToSender)
					{
						alert.To = principal.PrettyEmailAddress;
						alert.CC = string.Empty;
                        GlobalSettings.Logic.AdminLogic.SendSystemAlert(alert);
					}

					if ((int)(options & SendEmailOptions.ActLog) != 0)
					{
						//add an activity to doc
						string activityDescription = null;
						string richActivityDescription = null;
						string filter = string.Format("ActivityType = {0}", (int)ActivityTypeEnum.EmailSent);
						CDocDataSet.ActivitiesRow[] rows =
							(CDocDataSet.ActivitiesRow[])item.Activities.Select(filter);
						// At most one EmailSent activity row is allowed. With none, both
						// descriptions stay null.
						if (rows.Length == 1)
						{
							activityDescription = rows[0].Description;
							richActivityDescription = rows[0].RichDescription;
						}
						else if (rows.Length > 1)
						{
							throw new LogicException("Unexpected activity count.", ServerErrorCodes.InvalidUser);
						}

						string recipientsTO = CreateRecipientsList(item, true, ", ", DocRightsEnum.Self);
						string recipientsCC = CreateRecipientsList(item, true, ", ", DocRightsEnum.CC);

						StringBuilder attachmentNames = new StringBuilder();
						if (EmailOptions.TrackSentAttachments)
						{
							foreach (var a in alert.Attachments)
							{
								attachmentNames.Append(a.Name).Append(", ");
							}
							if (attachmentNames.Length > ", ".Length)
								attachmentNames.Length -= ", ".Length;
						}

						AddDocActivity(docID, ActivityTypeEnum.EmailSent, activityDescription,
							richActivityDescription,
                            recipientsTO,
							recipientsCC,
							attachmentNames);
					}

					// add entity to distribution
					ConnectionContext.GetDistributionCollection().Add(docID, DistributionEventTypeEnum.Change, doc.Status);

					c.Commit();
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception e)
				{
					HandleExceptionWithinContext(c, e);
					throw;
				}
				finally
				{
					c.Close();
				}
			}
		}

		/// <summary>
		/// Get all Documents user - these users doesn't exist in DB yet
		/// and set their docid -1 to the relative document(s)
		/// </summary>
		/// <param name="item"></param>
		private void ResolveExistingUsers(CDocDataSet item)
		{
			// we couldnt use constraintes while updating users and their relative rows since we can have
			// multiple rows with user id -1 in the same collection so after we covered we will reapply if
			item.EnforceConstraints = false;
			long nextID = -1;
			foreach (CDocDataSet.UsersRow u in item.Users)
			{
				// Temporary IDs start below every PrincipalID already in the item, so they cannot
				// collide with a real or an earlier temporary key. For example, with IDs 5, -1 and
				// -3 the loop ends at -4, and the next unknown users get -4, then -5.
				nextID = Math.Min(nextID, u.PrincipalID - 1);
			}
			// set user's new id according to his email id if exists (!= -1)...
			foreach (CDocDataSet.UsersRow userRow in item.Users)
			{
				// check for -1...
				long principalID = Data.UserCommands.UserByEmail(userRow.Email);
				// if the given entity is not found by email then find child rows with given id...
				// we must get the child tables by the users PK and not by the id of the child rows 
				// since this is done before saving
				if (principalID < 0)
				{
					principalID = nextID--;
					// getting all child rows by PK of users and setting them also to not found
					foreach (DataRelation r in item.Relations)
					{
						if (r.ParentTable.Equals(item.Users))
						{
							foreach (DataColumn c in r.ChildColumns)
							{
								foreach (DataRow row in r.ChildTable.Rows)
								{
									// Children are matched by the user row's current key because
									// nothing is saved yet. Every child column of every relation
									// from Users is checked.
									if ((long)row[c] == userRow.PrincipalID)
									{
										row[c] = principalID;
									}
								}
							}
						}
					}

					// set relation between entity and it's child
					userRow.PrincipalID = principalID;
				}
			}

			// reapply constraints...
			item.EnforceConstraints = true;
		}

		/// <summary>
		/// Creates a comma seperated list from an item's users table
		/// filtered by a given right set
		/// </summary>
		/// <param name="item"></param>
		/// <param name="rights"></param>
		/// <returns></returns>
		private string CreateRecipientsList(CDocDataSet item, bool nameOnly, string delimiter, params DocRightsEnum[] rights)
		{
			// Null rights give null rather than an empty string.
			if (rights == null)
			{
				return null;
			}

			StringBuilder users = new StringBuilder();
			//going trought the filters art
			foreach (DocRightsEnum right in rights)
			{
				string filter = string.Format("{0} = {1}", item.Rights.RightColumn.ColumnName, (int)right);
				DataRow[] rights_t = item.Rights.Select(filter);

				foreach (CDocDataSet.RightsRow rightRow in rights_t)
				{
                    Principal principal = PrincipalCache.GetPrincipal(rightRow.PrincipalID);
					// A principal missing from the cache, such as a user given a temporary
					// negative ID, is taken from the item's own Users row.
					string userEmail = principal == null 
						? GetUserEmailAddress(item, rightRow.PrincipalID, nameOnly)
                        : nameOnly ? principal.PrincipalName : principal.PrettyEmailAddress;

					users.Append(userEmail);

					users.Append(delimiter);
				}
			}
			// Drops the trailing delimiter. An empty list stays empty.
			if (users.Length > delimiter.Length)
				users.Length -= delimiter.Length;

			return users.ToString();
		}

		/// <summary>
		/// Gets the appropriate pretty name to send to an sql procedure that requires an index... 
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		private string GetUserEmailAddress(CDocDataSet item, long userID, bool nameOnly)
		{
			// The item must hold a Users row for userID. Without a name, the plain email is used.
			CDocDataSet.UsersRow userRow = item.Users.FindByPrincipalID(userID);
			// The prefered option is to send the pretty name if we can and gather the information
			// needed from the server side...
			if (!userRow.IsPrincipalNameNull() && !string.IsNullOrEmpty(userRow.PrincipalName))
			{
				if (nameOnly)
					return userRow.PrincipalName;
				else
					return Principal.CreatePrettyEmailAddress(userRow.Email, userRow.PrincipalName);
			}
			else
				return userRow.Email;
		}

        /// <summary>
        /// Sets the future recipient of a specific DocID
        /// </summary>
        /// <param name="docID"></param>
        public void SetCalculatedCustomFields(long docID)
        {
            Log.GetLog().Debug($"Entering SetCalculatedCustomFields, docID: {docID}");
            SetFutureRecipient(docID);

            Log.GetLog().Debug("Exiting SetCalculatedCustomFields");
        }

        /// <summary>
        /// Sets the LastCompletion of an array of DocIDs
        /// </summary>
        /// <param name="parentDocIDs"></param>
        public void SetParentCalculatedCustomFields(List<long> parentDocIDs)
        {
            Log.GetLog().Debug($"Entering SetCalculatesCustomFields, docIDs: {string.Join(",", parentDocIDs)}");
            SetLastCompletionDate(parentDocIDs);

            Log.GetLog().Debug("Exiting SetCalculatesCustomFields");
        }

        public void SetChildCalculatedCustomFields(List<long> childDocIDs)
        {
            Log.GetLog().Debug($"Entering SetChildCalculatedCustomFields, docIDs: {string.Join(",", childDocIDs)}");
            SetApprovalProcessDate(childDocIDs);
            Log.GetLog().Debug("Exiting SetChildCalculatedCustomFields");
        }

        public HashSet<string> GetTrackedSystemFieldsSet(long delegateID, long templateID)
        {
            var trackedSystemFieldsSet = new HashSet<string>();

            // A non-positive template ID yields an empty set.
            if (templateID > 0)
            {
                var currentTemplate = TemplateModal.Modal.GetCachedTemplate(delegateID, templateID, false);

                if ((currentTemplate != null) &&
                    (currentTemplate.TemplateSystemFields != null) &&
                    (currentTemplate.TemplateSystemFields.Count > 0))
                {
                    foreach (var templateSystemField in currentTemplate.TemplateSystemFields)
                    {
                        if (templateSystemField.IsTracked && 
                            (!trackedSystemFieldsSet.Contains(templateSystemField.FieldName)))
                            trackedSystemFieldsSet.Add(templateSystemField.FieldName);
                    }
                }
            }

            return trackedSystemFieldsSet;            
        }

        /// <summary>
        /// Updates ABTrackChanges in DB
        /// </summary>
        /// <param name="trackedRecords"></param>
        public void UpdateTrackedChanges(List<ABTrackChange> trackedRecords)
        {
            // Null or empty input skips the database entirely.
            if ((trackedRecords != null) && (trackedRecords.Count > 0))
            {
                Database db = WebModal.Modal.GetDB(false);
                db.InsertBulk(trackedRecords);
            }
        }

        private bool IsFieldInCustomField(long fieldID, CustomFieldStruct[] customFields)
        {
            for(int i=0;i<customFields.Length;i++)
            {
                if(fieldID == customFields[i].FieldID)
                {
                    return true;
                }
            }
            return false;
        }

        private CustomFieldStruct GetFieldFromArrayStructByID(long fieldID, long docID, CustomFieldStruct[] customFields)
        {
            for (int i = 0; i < customFields.Length; i++)
            {
                // case when insert new doc in table task, doc index will be 0
                long rowDocID = customFields[i].DocID <= 0 ? docID : customFields[i].DocID;
                if (docID == rowDocID && fieldID == customFields[i].FieldID)
                {
                    return customFields[i];
                }
            }
            return null;
        }

        public int GetMaxUsersFromServer(DocTypeEnum docType)
        {
            string maxUsers = "50";
            try
            {
                maxUsers = GlobalSettings.ServerSettings["SelraNia.ActionMail"]["MaxUsers"];
            }
            catch (Exception e)
            {
                Log.ServerLog.Error("Failed checking max users on server ", e);
                // -1 means no limit in CheckValidUserNumber. A null or empty setting falls back to
                // 50.
                maxUsers = "-1";
            }

            if (maxUsers != null && !maxUsers.Equals(""))
                return int.Parse(maxUsers.Trim());
            else
                return int.Parse("50");
        }

        public bool CheckValidUserNumber(int number, DocTypeEnum docType)
        {
            int intMaxUsers = GetMaxUsersFromServer(docType);
            // number may equal the maximum. -1 accepts any number.
            return (number <= intMaxUsers || intMaxUsers == -1);
        }
		
		

		public static bool IsLookUpValueIsEnabled(TemplateField field, long intValue, out long disabledID, params string[] oldValue)
		{
			disabledID = 0;
			if (oldValue.Length != 0)
			{
				//we added the check for recordID if we wont do that, our user will be removed from the task.DoneUsers table. 
				//but when we trying to add the user again it wont raise an error because it is exist in the table.
				//we do have to save it on the lask list
				if (oldValue[0].IndexOf(intValue.ToString()) != -1 || (intValue <= 0 && string.IsNullOrEmpty(oldValue[0])))
				{
					return true;
				}
			}

			bool toRet = false;
			if (field != null && field.ListID > 0)
			{
				//gettiing the desired LookupValue from the Field
				var lv = field.LookupValues.Find(delegate(TemplateLookupValue r) { return r.ID == intValue; });
				//if the reading of the lookup values failed there is a chace that the lookup value was added or Changed.  we need to read the new values
				if (lv == null)
				{
					field = Data.Dashboard.TemplateModal.Modal.GetFieldFromDB(field.FieldID);
					lv = field.LookupValues.Find(delegate(TemplateLookupValue r) { return r.ID == intValue; });
				}
				if (lv != null)
				{
					toRet = lv.Enabled;
				}
			}
			else
			{
				//get the actual lookup value from the database
				LookupValue lookupValue = LookupValueLogic.getValidLookupValue(intValue);
				disabledID = lookupValue.EntityID;
				toRet = lookupValue.Enabled;

				// Walks up the parent lookups until one is disabled or the root (ParentLookupID 0)
				// is reached. If the parent field's list holds the parent ID, that entry decides
				// and the walk stops. disabledID always names the lookup that settled the result.
				while (lookupValue.ParentLookupID != 0 & toRet)
				{
					//check if optional filters are turned on
					TemplateField parent = null;
					if (field != null)
					{
						parent = Data.Dashboard.TemplateModal.Modal.GetField(field.ParentID, null);
					}
					if (parent != null && parent.ListID > 0)
					{
						//gettiing the desired LookupValue from the Field
						var lv = parent.LookupValues.Find(delegate(TemplateLookupValue r) { return r.ID == lookupValue.ParentLookupID; });
						//if the reading of the lookup values failed there is a chace that the lookup value was added or Changed.  we need to read the new values
						if (lv != null)
						{
							toRet = lv.Enabled;
							disabledID = lv.ID;
							break;
						}
					}
					lookupValue = LookupValueLogic.getValidLookupValue(lookupValue.ParentLookupID);
					toRet = lookupValue.Enabled;
					disabledID = lookupValue.EntityID;
				}
			}
			if (!toRet)
			{
				Log.ServerLog.Error("LookupValue " + disabledID
					+ " is disabled for lookup: " + intValue
					+ " (ListID is " + (field != null ? field.ListID.ToString() : "Null")
					+ ") !!! ");
			}
			return toRet;
		}

		public static long[] GetUsersToAdd(long[] newUsers, long[] oldUsers)
		{
			return CompareArrays(oldUsers, newUsers);
		}

		public static long[] GetUsersToRemove(long[] newUsers, long[] oldUsers)
		{
			return CompareArrays(newUsers, oldUsers);
		}

		/// <summary>
		/// Returns the elements of array2 that are absent from array1, with order and duplicates of
		/// array2 kept. For example, old {1,2} and new {2,3} give users to add {3} and users to
		/// remove {1}.
		/// </summary>
		private static T[] CompareArrays<T>(T[] array1, T[] array2)
		{
			ExceptionHelper.ThrowIfArgumentNull(array1, "array1");
			ExceptionHelper.ThrowIfArgumentNull(array2, "array2");

			List<T> intArray1 = new List<T>(array1);
			List<T> arrayToAdd = new List<T>();

			// add all new users that are'nt in the list... 
			for (int i = 0; i < array2.Length; i++)
			{
				if (!intArray1.Contains(array2[i]))
				{
					arrayToAdd.Add(array2[i]);
				}
			}
			return arrayToAdd.ToArray();
		}
	
		public string GetUserNameList(long[] users)
		{
			string names = "";
			for (int i = 0; i < users.Length; i++)
			{
			    if (PrincipalCache.GetPrincipal(users[i]) != null)
			    {
                    // Principals missing from the cache are skipped. The trailing comma is removed
                    // below.
                    names = names + PrincipalCache.GetPrincipal(users[i]).PrincipalName + ",";
			    }
			}

			if (names.Equals(""))
				return "";
			return names.Substring(0, names.Length - 1);
		}
		public string CheckUserExist(long[] users)
		{
			string namesNotFound = "";
			
			if (users == null) 
			{
				return "";
			}
			
			foreach (long user in users)
			{
			    // Collects the IDs, not names, of principals that are absent from the cache. Null
			    // input gives an empty string.
			    if (PrincipalCache.GetPrincipal(user) == null)
			    {
			        namesNotFound = namesNotFound + user + ",";
			    }
			}

			if (!namesNotFound.Equals(""))
				return namesNotFound.Substring(0, namesNotFound.Length - 1);
			return namesNotFound;
		}

		public string GetUserNameAfterRemove(long[] removeUsers, long[] users)
		{
			List<long> UserIDs = new List<long>();
			//more users after removal
			if (users.Length - removeUsers.Length > 0)
			{
				List<long> removeUsersList = new List<long>(removeUsers);
				//add users that will not be removed, preventing duplicates
				foreach (long UserID in new List<long>(users))
				{
					if (!removeUsersList.Contains(UserID) && !UserIDs.Contains(UserID))
						UserIDs.Add(UserID);
				}
			}
			return GetUserNameList(UserIDs.ToArray());
		}
		public static Doc GetValidEntity(long entityID)
		{
			var entity = DocCache.GetDoc(entityID, true);
			if (entity == null)
			{
				// Throws instead of returning null, so callers can use the result directly.
				throw new LogicException(String.Format(Messages.Errors.ErrorDocNotExist, entityID), ServerErrorCodes.ObjectDoesNotExist);
			}
			return entity;
		}

		private bool CanModifyCC(long taskID, long accountID)
		{
			var taskDoc = (Task)DocCache.GetDoc(taskID);

			// if its a draft and we are not owner cant write ... 
			if (taskDoc.UserStatus(accountID).Equals(StatusEnum.Draft) &&
				!taskDoc.IsOwner)
			{
				return false;
			}
			// if its done
			else if (taskDoc.UserStatus(accountID).Equals(StatusEnum.Done)
				|| taskDoc.UserStatus(accountID).Equals(StatusEnum.Cancelled))
			{
				//so if Done or cancelled we are down to check who's the owner
				return false;
			}
			//else if the user has assigned or in progress or WaitingForDone we make sure the user is allowed to write
			//the description section or have a section modify task 
			else
				return taskDoc.IsOwner || ((taskDoc.HasRight(accountID, DocRightsEnum.Self) || taskDoc.HasRight(accountID, DocRightsEnum.CC))
					&& (taskDoc.Flags & TaskFlagsEnum.CanModifyCC) != 0);
		}

		public bool AreUsersDisabled(long[] ids, out string disabledNames)
		{
            return AreUsersDisabled(PrincipalCache.GetPrincipals(ids), out disabledNames);
		}

		public bool AreUsersDisabled(List<Principal> principals, out string disabledNames)
		{
			StringBuilder sb = new StringBuilder ();
			foreach (Principal principal in principals)
			{
				// Only user principals can count as disabled, and groups are ignored. The return
				// value is true when at least one name was collected.
				if (principal.PrincipalType == PrincipalTypeEnum.User &&((User)principal).UserType == UserTypesEnum.Disabled)
				{
					if (sb.Length > 0)
					{
						sb.Append(", ");
					}
					sb.Append(principal.PrincipalName);
				}
			}
			disabledNames = sb.ToString();
			return !string.IsNullOrEmpty(disabledNames);
		}

		/// <summary>
		/// This method checks if the task is done, cancelled or frozen...
		/// </summary>
		/// <param name="status"></param>
		/// <returns></returns>
        public bool IsStatusDoneCancelledFrozen(StatusEnum status)
        {
            return status == StatusEnum.Done || status == StatusEnum.Cancelled
                     || status == StatusEnum.Frozen;
        }
		/// <summary>
		/// This method checks and returns a string with a message that doc is frozen 
		/// if not frozen. the method just returns an emptry string.
		/// </summary>
		/// <param name="doc"></param>
		/// <param name="accountID"></param>
		/// <returns></returns>
		public string CheckForChange(Doc doc, long accountID)
		{
			return CheckForChange(doc, accountID, true);
		}

		public string CheckForChange(Doc doc, long accountID, bool checkStatus)
		{
            // An empty string means the change is allowed. With checkStatus false, it is always
            // allowed.
            if (checkStatus && IsStatusDoneCancelledFrozen(doc.UserStatus(accountID)))
            {
                return Messages.Errors.ErrorTaskIsFinalized;
            }

			return string.Empty;
		}

		/// <summary>
		/// Gets the DocBriefDetails and sends an email alert to all the TO and CC recipients
		/// unless the args says other wise. 
		/// </summary>
		private void ActivateNotification(NotificationEventArgs args)
		{
			// Before-handlers get a clone, so their Cancel and Message changes stay off the args
			// passed to OnNotification. NoMail returns before either event fires.
			NotificationEventArgs tmp = (NotificationEventArgs)args.Clone();
			// Checks if the Notification should be based on Email only...
			// and if the Email notification is not to exclude
			if (args.MailOptions == SendMailEnum.NoMail)
			{
				return;
			}
			// fires the notification that the task is saved…
			if (OnBeforeNotification != null)
			{
				OnBeforeNotification(this, tmp);
			}


			if (tmp.Cancel == true)
			{
				// A cancel from a before-handler aborts the notification with the handler's
				// message.
				throw new LogicException(string.Format(Messages.Errors.ErrorCancelByLogic, tmp.Message), ServerErrorCodes.TaskCancelByLogicPoints);
			}

			if (OnNotification != null)
			{
				OnNotification(this, args);
			}

		}
	}
}
