/*
 * Creates, updates and recycles meeting documents through stored procedures, using static
 * CommandPool fields built lazily on first use. CreateMeeting and UpdateMeeting each open the
 * current ConnectionContext and wrap their writes in a transaction. On a SqlException they roll
 * back if a transaction is still open and rethrow, and they always close the context.
 * UpdateMeeting splits the changed fields named by details.DetailMask into two parameter tables.
 * Shared document fields go through DocCommands' update-doc pool and meeting-only fields go
 * through MeetingUpdate, after an optimistic timestamp check, with an optional activity record
 * added in the same transaction. MoveToRecycleFolder is a single call with no transaction of its
 * own.
 */
using System;
using System.Data;
using System.Collections;
using System.Data.SqlClient;
using SelraNia.Common.Entities;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.Data
{
    public class MeetingCommands : BaseCommands
    {
        //m.c
        #region CreateMeeting

        private static CommandPool poolCreateMeeting;
        public static long CreateMeeting(long creatorID, long userID, MeetingDetails details)
        {
            if (poolCreateMeeting == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[MeetingCreate]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@creator", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@fromUser", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@subject", SqlDbType.NVarChar, 255));
                cmd.Parameters.Add(new SqlParameter("@reference", SqlDbType.NVarChar, 100));
                cmd.Parameters.Add(new SqlParameter("@particRecipients", SqlDbType.VarChar, Int32.MaxValue));
                cmd.Parameters.Add(new SqlParameter("@absentRecipients", SqlDbType.VarChar, Int32.MaxValue));
                cmd.Parameters.Add(new SqlParameter("@ccRecipients", SqlDbType.VarChar, Int32.MaxValue));
                cmd.Parameters.Add(new SqlParameter("@dateStart", SqlDbType.DateTime, 8));
                cmd.Parameters.Add(new SqlParameter("@dateEnd", SqlDbType.DateTime, 8));
                cmd.Parameters.Add(new SqlParameter("@folderID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@templateID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@flags", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@mailOptionsKeys", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@delegatePrivacy", SqlDbType.Int, 1));
                cmd.Parameters.Add(new SqlParameter("@minutedBy", SqlDbType.BigInt, 8));
                // The size 1073741823 is the NVarChar(max) character limit, used here and for the
                // other long text fields.
                cmd.Parameters.Add(new SqlParameter("@agenda", SqlDbType.NVarChar, 1073741823));
                cmd.Parameters.Add(new SqlParameter("@scratchpad", SqlDbType.NVarChar, 1073741823));
                cmd.Parameters.Add(new SqlParameter("@delegate", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@descriptionHTML", SqlDbType.NVarChar, 1073741823));
                cmd.Parameters.Add(new SqlParameter("@descriptionText", SqlDbType.NVarChar, 1073741823));
                cmd.Parameters.Add(new SqlParameter("@reminder", SqlDbType.DateTime, 8));
                cmd.Parameters.Add(new SqlParameter("@meetingID", SqlDbType.BigInt, 8, ParameterDirection.Output, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                poolCreateMeeting = new CommandPool("MeetingCreate", cmd);
            }
            // The transaction is begun on the current ConnectionContext before the command is
            // taken from the pool. The commit therefore covers the MeetingCreate call.
            using (ConnectionContext cntx = ConnectionContext.Current)
            {
                try
                {
                    cntx.Open();
                    cntx.BeginTransaction();
                    using (PooledCommand cmd = poolCreateMeeting.GetCommand())
                    {
                        // The values follow the declared parameter order after @RETURN_VALUE.
                        // FromUser falls back to the creator when it is zero or negative: FromUser
                        // 0 with creatorID 7 sends 7. userID is the value that lines up with
                        // @delegate. The subject and both descriptions are passed through
                        // IllegalCharacters.ReplaceAll first. A null ReminderForMe date is sent as
                        // DBNull.
                        CommandUtils.ExecuteNonQuery(cmd, creatorID, (details.FromUser > 0 ? details.FromUser : creatorID),
                            IllegalCharacters.ReplaceAll(details.Subject, true), details.Reference,
                            DataUtil.GetDBArray(details.ParticipentRecipients), DataUtil.GetDBArray(details.AbsentRecipients), DataUtil.GetDBArray(details.CcRecipients),
                            details.DateStart, details.DateEnd, details.FolderID, details.TemplateID, details.Flags,
                            (int)details.MailOptionsKeys, details.DelegatePrivacy, details.MinutedBy, details.Agenda, details.Scratchpad,
                            userID, IllegalCharacters.ReplaceAll(details.DescriptionHtml, true),
                            IllegalCharacters.ReplaceAll(details.DescriptionText, true),
                            (Entity.IsNullDate(details.ReminderForMe) ? DBNull.Value : (object)details.ReminderForMe));

                        // The new ID is read before Commit, while the command's output is in hand,
                        // and it is returned only after the commit succeeds.
                        long retval = (long)cmd.Parameters["@meetingID"].Value;
                        cntx.Commit();
                        return retval;
                    }
                }
                catch (SqlException)
                {
                    // Only a SqlException is caught here. The InTransaction check skips Rollback
                    // when no transaction is active, and the bare throw rethrows the original
                    // exception.
                    if (cntx.InTransaction)
                    {
                        cntx.Rollback();
                    }
                    throw;
                }
                finally
                {
                    // The finally block closes the context on success and on failure.
                    cntx.Close();
                }
            }
        }

        #endregion CreateMeeting

        ///<summary>
        /// m.u
        /// 
        /// Update the Meeting.
        ///
        /// </summary>
        /// <returns></returns>
        #region UpdateMeeting

        private static CommandPool poolUpdateMeeting;

        /// <summary>
        /// Applies only the fields flagged in details.DetailMask to an existing meeting, provided
        /// oldMeeting.Timestamp still matches the stored document. It then optionally logs an
        /// EditedMeeting activity whose ID is returned through activityID.
        /// </summary>
        public static void UpdateMeeting(long accountID, MeetingDetails details, Meeting oldMeeting, long delegateID, string paramXML, out long activityID, bool addActivity = true)
        {
            // create hash with values which have to be updated
            // the values in details which are not updated should be set to null values.
            Hashtable parameters = new Hashtable();
            // Collects TaskDetailsValidFields flags for the shared document fields actually added,
            // and is sent as that update's @UpdateMask.
            TaskDetailsValidFields validFields = 0;

            // set default field values
            if ((details.DetailMask & DetailMaskEntry.Subject) != 0)
            {
                parameters.Add("@Subject", IllegalCharacters.ReplaceAll(details.Subject, true));
                validFields |= TaskDetailsValidFields.Subject;
            }
            if ((details.DetailMask & DetailMaskEntry.DescriptionHtml) != 0)
            {
                parameters.Add("@DescriptionHtml", IllegalCharacters.ReplaceAll(details.DescriptionHtml, true));
                validFields |= TaskDetailsValidFields.DescriptionHtml;
            }
            if ((details.DetailMask & DetailMaskEntry.DescriptionText) != 0)
            {
                parameters.Add("@DescriptionText", IllegalCharacters.ReplaceAll(details.DescriptionText, true));
                validFields |= TaskDetailsValidFields.DescriptionText;
            }
            // other fields
            if ((details.DetailMask & DetailMaskEntry.Reference) != 0)
            {
                parameters.Add("@Reference", details.Reference);
                validFields |= TaskDetailsValidFields.ReferenceNo;
            }
            if ((details.DetailMask & DetailMaskEntry.Flags) != 0)
            {
                parameters.Add("@Flags", details.Flags);
                validFields |= TaskDetailsValidFields.Flags;
            }
            if ((details.DetailMask & DetailMaskEntry.MailOptionKeys) != 0)
            {
                parameters.Add("@MailOptionKey", details.MailOptionsKeys);
                validFields |= TaskDetailsValidFields.MailOptionKey;
            }
            if ((details.DetailMask & DetailMaskEntry.DelegatePrivacy) != 0)
            {
                parameters.Add("@DelegatePrivacy", details.DelegatePrivacy);
                validFields |= TaskDetailsValidFields.DelegatePrivacy;
            }
            // The start date is sent only when it is flagged and not a null date. A flagged but
            // null DateStart is left out of the update, along with its mask bit.
            if ((details.DetailMask & DetailMaskEntry.DateStart) != 0 && !Entity.IsNullDate(details.DateStart))
            {
                parameters.Add("@StartDate", details.DateStart);
                validFields |= TaskDetailsValidFields.DateStart;
            }
            if ((details.DetailMask & DetailMaskEntry.FromUser) != 0)
            {
                parameters.Add("@FromUser", details.FromUser);
                validFields |= TaskDetailsValidFields.FromUser;
            }

            // The ID, modifier and modification time keys are added only when at least one field
            // was flagged, so an empty table means the update-doc call is skipped. Example: a mask
            // with only Subject and Agenda set gives @Subject, @DocID, @ModifiedBy, @ModifiedOn
            // and @UpdateMask = Subject here.
            if (parameters.Count > 0)
            {
                parameters.Add("@DocID", oldMeeting.EntityID);
                parameters.Add("@ModifiedBy", accountID);
                parameters.Add("@ModifiedOn", DateTime.Now);
                parameters.Add("@UpdateMask", validFields);
            }

            // Create pool
            if (poolUpdateMeeting is null)
            {
                // This template declares exactly the keys the meeting-only table below can hold:
                // @DocID, @MinutedBy, @Agenda, @Scratchpad, @EndDate and @UpdateMask.
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[MeetingUpdate]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@DocID", SqlDbType.BigInt));
                cmd.Parameters.Add(new SqlParameter("@MinutedBy", SqlDbType.BigInt));
                cmd.Parameters.Add(new SqlParameter("@Agenda", SqlDbType.NText));
                cmd.Parameters.Add(new SqlParameter("@Scratchpad", SqlDbType.NText));
                cmd.Parameters.Add(new SqlParameter("@EndDate", SqlDbType.DateTime));
                cmd.Parameters.Add(new SqlParameter("@UpdateMask", SqlDbType.Int));

                poolUpdateMeeting = new CommandPool("MeetingUpdate", cmd);
            }

            // execute update
            Hashtable paramsRemove = new Hashtable();
            // paramsRemove holds the meeting-only fields. In the Subject-and-Agenda example it
            // gets @Agenda, then @DocID and @UpdateMask.
            if ((details.DetailMask & DetailMaskEntry.MinutedBy) != 0)
            {
                paramsRemove.Add("@MinutedBy", details.MinutedBy);
            }
            if ((details.DetailMask & DetailMaskEntry.Agenda) != 0)
            {
                paramsRemove.Add("@Agenda", details.Agenda);
            }
            if ((details.DetailMask & DetailMaskEntry.Scratchpad) != 0)
            {
                paramsRemove.Add("@Scratchpad", details.Scratchpad);
            }
            if ((details.DetailMask & DetailMaskEntry.DateEnd) != 0)
            {
                paramsRemove.Add("@EndDate", details.DateEnd);
            }

            if (paramsRemove.Count > 0)
            {
                paramsRemove.Add("@DocID", oldMeeting.EntityID);
                // Unlike the shared-field table, which sends the translated validFields bits, this
                // table's @UpdateMask is the raw details.DetailMask.
                paramsRemove.Add("@UpdateMask", details.DetailMask);
            }

            using (ConnectionContext cntx = ConnectionContext.Current)
            {
                try
                {
                    cntx.Open();
                    cntx.BeginTransaction();
                    // activityID is set inside the try, so it stays 0 whenever the timestamp check
                    // fails or addActivity is false.
                    activityID = 0;

                    // The timestamp check runs after the transaction has begun and before any
                    // write. A stale oldMeeting therefore changes nothing.
                    bool valid = DocCommands.ValidTimestamp(oldMeeting.EntityID, oldMeeting.Timestamp);
                    if (valid)
                    {
                        if (parameters.Count > 0)
                        {
                            // Shared document fields are written through the pool that DocCommands
                            // exposes, inside this same transaction.
                            using (PooledCommand cmd = DocCommands.GetPoolUpdateDoc().GetCommand())
                            {
                                CommandUtils.ExecuteNonQuery(cmd, parameters);
                            }
                        }
                        if (paramsRemove.Count > 0)
                        {
                            using (PooledCommand cmd = poolUpdateMeeting.GetCommand())
                            {
                                CommandUtils.ExecuteNonQuery(cmd, paramsRemove);
                            }
                        }

                        if (addActivity)
                        {
                            // The activity row is added before Commit, so it is kept or discarded
                            // together with the field updates.
                            activityID = StandAloneCommands.AddActivity(oldMeeting.EntityID, accountID, delegateID, ActivityTypeEnum.EditedMeeting, String.Empty, String.Empty, paramXML);
                        }
                        cntx.Commit();
                    }
                    else
                    {
                        // The transaction is rolled back before DBConcurrencyException is thrown.
                        // That exception is not a SqlException, so it skips the catch block; the
                        // finally still closes the context.
                        cntx.Rollback();
                        throw new DBConcurrencyException("The meeting has been modified since it was loaded.");
                    }
                }
                catch (SqlException)
                {
                    if (cntx.InTransaction)
                    {
                        cntx.Rollback();
                    }
                    throw;
                }
                finally
                {
                    cntx.Close();
                }
            }
        }
        #endregion UpdateMeeting

        //m.m
        #region MoveToRecycleFolder

        private static CommandPool poolMoveToRecycleFolder;
        /// <summary>
        /// Moves a meeting to the recycle folder for one account by calling the shared document
        /// procedure DocMoveToRecycleByRecipient with no explicit transaction.
        /// </summary>
        public static void MoveToRecycleFolder(long meetingID, long accountID)
        {
            if (poolMoveToRecycleFolder == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[DocMoveToRecycleByRecipient]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));

                poolMoveToRecycleFolder = new CommandPool("DocMoveToRecycleByRecipient", cmd);
            }
            using (PooledCommand cmd = poolMoveToRecycleFolder.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, meetingID, accountID);
            }
        }

        #endregion MoveToRecycleFolder
    }
}
