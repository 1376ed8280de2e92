/*
 * Static data-access helpers for templates, their fields, access rights, favorites and
 * best-practice entries. Each method that calls a stored procedure builds its SqlCommand on first
 * use, wraps it in a CommandPool kept in a static field, and then borrows a PooledCommand inside a
 * using block for each call. Arguments are passed positionally through CommandUtils, in the order
 * the command's parameters were declared, and arrays are first turned into a single database value
 * by DataUtil.GetDBArray. The two multi-row writers run every row on ConnectionContext.Current
 * inside one transaction. SetTemplateDetails does not use a pool: it maps the caller's details
 * onto a FullTemplate and hands it to the statically imported Modal.
 */
using static SelraNia.Server.Data.Dashboard.TemplateModal;

using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;

using SelraNia.Common;
using SelraNia.Common.DataSets;
using SelraNia.Common.BestPractice;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Data
{
    public class TemplateCommands : BaseCommands
    {
        /// <summary>
        /// Each pool starts as null and is assigned by its method the first time that method runs;
        /// after that, the same pool serves every later call for the life of the process.
        /// </summary>
        private static CommandPool poolCreateTemplate;
        private static CommandPool poolUpdateTemplateOwner;
        private static CommandPool poolSetAccessRight;
        private static CommandPool poolDeleteTemplateRights;
        private static CommandPool poolGetFavoriteTemplates;
        private static CommandPool poolGetOwnersOfTemplates;
        private static CommandPool poolGetTemplatesByOwner;
        private static CommandPool poolAddToFavorite;
        private static CommandPool poolRemoveFromFavorite;
        private static CommandPool poolAddFieldMulti;
        private static CommandPool poolRemoveFieldMulti;
        private static CommandPool poolGetFields;
        private static CommandPool poolSortFields;
        private static CommandPool poolAvailableTemplates;
        private static CommandPool poolUpdateFields;
        private static CommandPool poolGetStrongRights;
        private static CommandPool poolGetTemplateFavoritePrincipals;
        private static CommandPool poolEnableTemplates;
        private static CommandPool poolTemplatesSendReceive;
        private static CommandPool poolUpdateTemplate;
        private static CommandPool poolTemplateByName;
        private static CommandPool poolCreateTemplatePractice;
        private static CommandPool poolCreateTemplatePracticeActions;
        private static CommandPool poolCreateTemplatePracticeActionParams;
        private static CommandPool poolUpdateTemplatePractice;
        private static CommandPool poolUpdateTemplatePracticeActionParams;
        private static CommandPool poolDeleteTemplatePracticeActions;
        private static CommandPool poolDeleteTemplatePracticeActionParams;
        private static CommandPool poolGetStateMachine;
        private static CommandPool poolGetIdNameFieldsDefaults;

        /// <summary>
        /// Copies TemplateDetails into a FullTemplate, saves it under the current thread session's
        /// user, and then saves the attachment list. The order matters: the attachment save and the
        /// value written back into details both read fullTemplate.TemplateID after SaveTemplate has
        /// run. Whatever ID SaveTemplate leaves there is therefore what the attachments are stored
        /// under, what the caller sees through the ref argument, and what is returned.
        /// </summary>
        public static long SetTemplateDetails(long templateID, ref TemplateDetails details)
        {
            // Active is the inverse of Disabled. The enum-typed DocType and StateMachineID are
            // stored as their integer values.
            FullTemplate fullTemplate = new FullTemplate
            {
                TemplateID = templateID,
                Name = details.Name,
                Description = details.Description,
                DocType = (int)details.DocType,
                Active = !details.Disabled,
                HasDueDate = details.HasDueDate,
                HasDescription = details.HasDescription,
                StateMachineID = (int)details.StateMachineID,
                RequireResponseOnComplete = details.RequireResponseOnComplete,
                IsParentItem = details.IsParentItem,
                IsCorrespondence = details.IsCorrespondence,
                IsRecurrent = details.IsRecurrent,
                RecurrenceSubTypeID = details.RecurrenceSubTypeID
            };
            // Adds the default field values and option flags before saving, so they are part of
            // the same SaveTemplate call.
            AddToFullTemplate(fullTemplate, details);
            Modal.SaveTemplate(CommonSessionInfo.GetThreadSession().UserID, fullTemplate);
            details.TemplateID = fullTemplate.TemplateID;
            // Attachment IDs are sent as one comma-separated string. For example, IDs 5 and 9
            // become "5,9", and a null list becomes an empty string.
            string attachmentsIDsStr = details.AttachmentIDs != null
                ? string.Join(",", details.AttachmentIDs.ToList().ConvertAll(i => i.ToString()))
                : "";
            Modal.SaveTemplateAttachments(fullTemplate.TemplateID, attachmentsIDsStr);
            return fullTemplate.TemplateID;
        }

        /// <summary>
        /// Fills the two parts of FullTemplate that are not simple copies: the default field values
        /// and the option flag bits.
        /// </summary>
        private static void AddToFullTemplate(FullTemplate fullTemplate, TemplateDetails details)
        {
            // The TO and CC lists are flattened the same way as attachments. For example, IDs 3
            // and 7 give "3,7", and a null list gives an empty string.
            string taskToStr = details.TaskTo != null ? string.Join(",", details.TaskTo.ToList().ConvertAll(i => i.ToString())) : "";
            string taskCCStr = details.TaskCC != null ? string.Join(",", details.TaskCC.ToList().ConvertAll(i => i.ToString())) : "";

            // Always produces exactly five entries, in the order Subject, Description, TO, CC and
            // Duration, even when a value is null or empty. Duration is stored as the text form of
            // DefaultDuration.
            fullTemplate.FieldDefaults = new List<FieldDefaults>()
            {
                GetFieldDefaults("Subject", details.DefaultSubject),
                GetFieldDefaults("Description", details.DefaultDescription),
                GetFieldDefaults("TO", taskToStr),
                GetFieldDefaults("CC", taskCCStr),
                GetFieldDefaults("Duration", details.DefaultDuration.ToString())
            };

            // Each allowed option ORs its own bit into Flags. An option that is off leaves the
            // bits already in Flags untouched. For example, with only AllowReject and AllowForward
            // set, Flags gains Reject | Forward and nothing else.
            if (details.AllowSkipPendingApproval)
            {
                fullTemplate.Flags |= OptionsFlags.Skip;
            }
            if (details.AllowReject)
            {
                fullTemplate.Flags |= OptionsFlags.Reject;
            }
            if (details.AllowForward)
            {
                fullTemplate.Flags |= OptionsFlags.Forward;
            }
            if (details.AllowModifyCCList)
            {
                fullTemplate.Flags |= OptionsFlags.ModifyCC;
            }
        }

        /// <summary>
        /// Builds a default entry that is identified only by name. Every ID is set to -1 here, and
        /// the save code receives the entries in that form.
        /// </summary>
        private static FieldDefaults GetFieldDefaults(string name, string value)
        {
            return new FieldDefaults
            {
                TemplateID = -1,
                FieldID = -1,
                LookupID = -1,
                CustomFieldID = -1,
                Name = name,
                Value = value
            };
        }

        /// <summary>
        /// Writes one access right per principal: principalIDArr[i] receives accessRightArr[i]. All
        /// rows are written on one command in a single transaction, so either every row is
        /// committed or, on a SqlException, the writes are rolled back. accessRightArr must be at
        /// least as long as principalIDArr, or indexing it throws IndexOutOfRangeException. An
        /// empty principal array commits an empty transaction.
        /// </summary>
        public static void SetAccessRightMulti(long templateID, long ownerID, long[] principalIDArr, TemplateAccessRightsEnum[] accessRightArr)
        {
            if (poolSetAccessRight == null)
            {
                SqlCommand cmdSetAccessRight = CustomSqlCommand();
                cmdSetAccessRight.CommandText = "dbo.[TemplateSetAccessRight]";
                cmdSetAccessRight.CommandType = CommandType.StoredProcedure;
                // The return-value parameter is declared first; the remaining parameters receive
                // the positional arguments.
                cmdSetAccessRight.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, (Byte)0, (Byte)0, "", DataRowVersion.Current, null));
                cmdSetAccessRight.Parameters.Add(new SqlParameter("@templateID", SqlDbType.BigInt, 8));
                cmdSetAccessRight.Parameters.Add(new SqlParameter("@principalID", SqlDbType.BigInt, 8));
                cmdSetAccessRight.Parameters.Add(new SqlParameter("@accessRight", SqlDbType.Int, 4));
                poolSetAccessRight = new CommandPool("TemplateSetAccessRight", cmdSetAccessRight);
            }

            using (ConnectionContext conn = ConnectionContext.Current)
            {
                try
                {
                    conn.Open();
                    conn.BeginTransaction();
                    using (PooledCommand cmd = poolSetAccessRight.GetCommand())
                    {
                        // Enlists the pooled command in the connection's transaction, so every
                        // call in the loop below takes part in the commit or rollback.
                        cmd.Command.Transaction = conn.Transaction;
                        for (int i = 0; i < principalIDArr.Length; i++)
                        {
                            CommandUtils.ExecuteNonQuery(cmd, templateID, principalIDArr[i], accessRightArr[i]);
                        }
                    }
                    // Reached only after every row succeeded, which makes the whole batch of
                    // rights commit together.
                    conn.Commit();
                }
                catch (SqlException ex)
                {
                    // Rolls back only if a transaction is still active. The exception is then
                    // rethrown with its original stack trace, so the caller still sees the SQL
                    // failure.
                    if (conn.InTransaction)
                    {
                        conn.Rollback();
                    }
                    throw;
                }
                finally
                {
                    // Runs on success and on failure alike, so the connection is closed either
                    // way.
                    conn.Close();
                }

            }

        }

        /// <summary>
        /// Returns the favorite templates for a principal together with the given groups. The group
        /// IDs travel as one value made by DataUtil.GetDBArray and bound to an NText parameter. The
        /// rows are read into the List table of a new EntityNameDataSet.
        /// </summary>
        public static EntityNameDataSet GetFavoriteTemplates(long principalID, long[] groupIDs)
        {
            if (poolGetFavoriteTemplates == null)
            {
                SqlCommand cmdGetFavoriteTemplates = CustomSqlCommand();
                cmdGetFavoriteTemplates.CommandText = "dbo.[PrincipalGetFavoriteTemplates]";
                cmdGetFavoriteTemplates.CommandType = CommandType.StoredProcedure;
                cmdGetFavoriteTemplates.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, (Byte)0, (Byte)0, "", DataRowVersion.Current, null));
                cmdGetFavoriteTemplates.Parameters.Add(new SqlParameter("@principalID", SqlDbType.BigInt, 8));
                cmdGetFavoriteTemplates.Parameters.Add(new SqlParameter("@groupIDs", SqlDbType.NText));
                poolGetFavoriteTemplates = new CommandPool("PrincipalGetFavoriteTemplates", cmdGetFavoriteTemplates);
            }

            using (PooledCommand cmd = poolGetFavoriteTemplates.GetCommand())
            {
                EntityNameDataSet ds = new EntityNameDataSet();
                CommandUtils.ExecuteQuery(cmd, ds.List, principalID, DataUtil.GetDBArray(groupIDs));
                return ds;
            }
        }

        /// <summary>
        /// Returns the IDs of templates that match the requested rights and state for the user and
        /// groups. The requested rights are folded into one bit mask before the call.
        /// </summary>
        public static EntityIDDataSet GetAvailableTemplates(long principalID, long[] groupIDs, TemplateAccessRightsEnum[] rights, TemplateState templateState)
        {
            if (poolAvailableTemplates == null)
            {
                SqlCommand cmdGetAvailableTemplates = CustomSqlCommand();
                cmdGetAvailableTemplates.CommandText = "dbo.[GetAvailableTemplates]";
                cmdGetAvailableTemplates.CommandType = CommandType.StoredProcedure;
                cmdGetAvailableTemplates.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, (Byte)0, (Byte)0, "", DataRowVersion.Current, null));
                cmdGetAvailableTemplates.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt, 8));
                cmdGetAvailableTemplates.Parameters.Add(new SqlParameter("@groupIDs", SqlDbType.VarChar, Int32.MaxValue));
                cmdGetAvailableTemplates.Parameters.Add(new SqlParameter("@roleMask", SqlDbType.Int, 4));
                cmdGetAvailableTemplates.Parameters.Add(new SqlParameter("@disabledState", SqlDbType.Bit, 1));
                poolAvailableTemplates = new CommandPool("GetAvailableTemplates", cmdGetAvailableTemplates);
            }

            using (PooledCommand cmd = poolAvailableTemplates.GetCommand())
            {
                EntityIDDataSet ds = new EntityIDDataSet();
                // ORs every requested right into one mask. For example, rights with values 1 and 4
                // give 5, and an empty rights array gives 0.
                int roleMask = 0;
                for (int i = 0; i < rights.Length; i++)
                    roleMask |= (int)rights[i];

                // Maps templateState to the @disabledState bit: Show sends DBNull, Disabled sends
                // 1, and any other state sends 0.
                CommandUtils.ExecuteQuery(cmd, ds.IDS, principalID, DataUtil.GetDBArray(groupIDs), roleMask,
                    templateState == TemplateState.Show ? (object)DBNull.Value : (templateState == TemplateState.Disabled ? 1 : 0) );
                return ds;
            }
        }

        /// <summary>
        /// Returns the IDs of the principals that have this template among their favorites, read
        /// into the IDS table of a new EntityIDDataSet.
        /// </summary>
        public static EntityIDDataSet GetTemplateFavoritePrincipals(long templateID)
        {
            if (poolGetTemplateFavoritePrincipals == null)
            {
                SqlCommand cmdGetTemplateFavoritePrincipals = CustomSqlCommand();
                cmdGetTemplateFavoritePrincipals.CommandText = "dbo.[TemplateGetFavoritePrincipals]";
                cmdGetTemplateFavoritePrincipals.CommandType = CommandType.StoredProcedure;
                cmdGetTemplateFavoritePrincipals.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, (Byte)0, (Byte)0, "", DataRowVersion.Current, null));
                cmdGetTemplateFavoritePrincipals.Parameters.Add(new SqlParameter("@templateID", SqlDbType.BigInt, 8));
                poolGetTemplateFavoritePrincipals = new CommandPool("poolGetTemplateFavoritePrincipals", cmdGetTemplateFavoritePrincipals);
            }

            using (PooledCommand cmd = poolGetTemplateFavoritePrincipals.GetCommand())
            {
                EntityIDDataSet ds = new EntityIDDataSet();
                CommandUtils.ExecuteQuery(cmd, ds.IDS, templateID);
                return ds;
            }
        }

        /// <summary>
        /// Adds each field to the template with its usage, required, key and influencing settings,
        /// one procedure call per field, and commits them together. A SqlException rolls back the
        /// rows already written and is rethrown. An empty array commits nothing.
        /// </summary>
        public static void AddFieldMulti(long templateID, FieldDetailsForTemplate[] fieldsDetails)
        {
            if (poolAddFieldMulti == null)
            {
                SqlCommand cmdAddField = CustomSqlCommand();
                cmdAddField.CommandText = "dbo.[TemplateAddField]";
                cmdAddField.CommandType = CommandType.StoredProcedure;
                cmdAddField.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, (Byte)0, (Byte)0, "", DataRowVersion.Current, null));
                cmdAddField.Parameters.Add(new SqlParameter("@templateID", SqlDbType.BigInt, 8));
                cmdAddField.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
                cmdAddField.Parameters.Add(new SqlParameter("@usage", SqlDbType.Int, 4));
                cmdAddField.Parameters.Add(new SqlParameter("@required", SqlDbType.Bit, 1));
                cmdAddField.Parameters.Add(new SqlParameter("@isKey", SqlDbType.Bit, 1));
                cmdAddField.Parameters.Add(new SqlParameter("@isInfluencing", SqlDbType.Bit, 1));
                poolAddFieldMulti = new CommandPool("TemplateAddField", cmdAddField);
            }

            using (ConnectionContext conn = ConnectionContext.Current)
            {
                try
                {
                    conn.Open();
                    conn.BeginTransaction();
                    using (PooledCommand cmd = poolAddFieldMulti.GetCommand())
                    {
                        for (int i = 0; i < fieldsDetails.Length; i++)
                        {
                            // Each call reuses the same pooled command, passing the i-th field's
                            // values in the parameter order declared above.
                            CommandUtils.ExecuteNonQuery(cmd,
                                                         templateID,
                                                         fieldsDetails[i].FieldID,
                                                         fieldsDetails[i].Usage,
                                                         fieldsDetails[i].IsRequired,
                                                         fieldsDetails[i].IsKey,
                                                         fieldsDetails[i].IsInfluencing);
                        }
                    }
                    conn.Commit();
                }
                catch (SqlException ex)
                {
                    if (conn.InTransaction)
                    {
                        conn.Rollback();
                    }
                    throw;
                }
                finally
                {
                    conn.Close();
                }

            }
        }

        /// <summary>
        /// Turns the enabled state of several fields of one template on or off in a single call,
        /// sending all field IDs as one value.
        /// </summary>
        public static void FieldSetEnabledStateMulti(long templateID, long[] fieldIDs, Boolean on)
        {
            if (poolRemoveFieldMulti == null)
            {
                SqlCommand cmdRemoveFieldMulti = CustomSqlCommand();
                cmdRemoveFieldMulti.CommandText = "dbo.[TemplateFieldsSetEnabledState]";
                cmdRemoveFieldMulti.CommandType = CommandType.StoredProcedure;
                cmdRemoveFieldMulti.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, (Byte)0, (Byte)0, "", DataRowVersion.Current, null));
                cmdRemoveFieldMulti.Parameters.Add(new SqlParameter("@templateID", SqlDbType.BigInt, 8));
                cmdRemoveFieldMulti.Parameters.Add(new SqlParameter("@fieldIDs", SqlDbType.VarChar, Int32.MaxValue));
                cmdRemoveFieldMulti.Parameters.Add(new SqlParameter("@on", SqlDbType.Bit, 1));
                poolRemoveFieldMulti = new CommandPool("TemplateFieldsSetEnabledState", cmdRemoveFieldMulti);
            }

            using (PooledCommand cmd = poolRemoveFieldMulti.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, templateID, DataUtil.GetDBArray(fieldIDs), on);
            }
        }

        /// <summary>
        /// Fills the caller's DataTable with the result of the procedure for this template. The
        /// returned string is always string.Empty, so any result has to be read from dt.
        /// </summary>
        public static string GetIdNameFieldsDefaults(long templateID, ref DataTable dt)
        {
            if (poolGetIdNameFieldsDefaults == null)
            {
                var cmdGetIdNameFieldsDefaults = CustomSqlCommand();
                cmdGetIdNameFieldsDefaults.CommandText = "dbo.[TemplateGetIdNameFieldsDefaults]";
                cmdGetIdNameFieldsDefaults.CommandType = CommandType.StoredProcedure;
                cmdGetIdNameFieldsDefaults.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, (Byte)0, (Byte)0, "", DataRowVersion.Current, null));
                cmdGetIdNameFieldsDefaults.Parameters.Add(new SqlParameter("@templateID", SqlDbType.BigInt, 8));
                poolGetIdNameFieldsDefaults = new CommandPool("TemplateGetIdNameFieldsDefaults", cmdGetIdNameFieldsDefaults);
            }

            using (var cmd = poolGetIdNameFieldsDefaults.GetCommand())
            {
                CommandUtils.ExecuteQuery(cmd, dt, templateID);
            }

            return string.Empty;
             
        }

        /// <summary>
        /// Sends the field IDs as one value in the caller's order, so the order of the array is the
        /// information being stored.
        /// </summary>
        public static void SortFields(long templateID, long[] fieldIDs)
        {
            if (poolSortFields == null)
            {
                SqlCommand cmdSortFields = CustomSqlCommand();
                cmdSortFields.CommandText = "dbo.[TemplateSortFields]";
                cmdSortFields.CommandType = CommandType.StoredProcedure;
                cmdSortFields.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, (Byte)0, (Byte)0, "", DataRowVersion.Current, null));
                cmdSortFields.Parameters.Add(new SqlParameter("@templateID", SqlDbType.BigInt, 8));
                cmdSortFields.Parameters.Add(new SqlParameter("@fieldIDs", SqlDbType.VarChar, Int32.MaxValue));
                poolSortFields = new CommandPool("TemplateSortFields", cmdSortFields);
            }

            using (PooledCommand cmd = poolSortFields.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, templateID, DataUtil.GetDBArray(fieldIDs));
            }
        }

        /// <summary>
        /// Sends six arrays as separate text values in one call. Nothing here pairs them up, so
        /// they can only be matched by position; keep every array the same length and in the same
        /// order as fieldIDs.
        /// </summary>
        public static void SetFieldDetails(long templateID, long[] fieldIDs, Boolean[] required, FieldUsageEnum[] usage, Boolean[] enabled, long[] isKey, Boolean[] isInfluencing)
        {
            if (poolUpdateFields == null)
            {
                SqlCommand cmdUpdateFields = CustomSqlCommand();
                cmdUpdateFields.CommandText = "dbo.[UpdateTemplateFieldsDetails]";
                cmdUpdateFields.CommandType = CommandType.StoredProcedure;
                cmdUpdateFields.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, (Byte)0, (Byte)0, "", DataRowVersion.Current, null));
                cmdUpdateFields.Parameters.Add(new SqlParameter("@templateID", SqlDbType.BigInt, 8));
                cmdUpdateFields.Parameters.Add(new SqlParameter("@fieldIDs", SqlDbType.Text));
                cmdUpdateFields.Parameters.Add(new SqlParameter("@required", SqlDbType.Text));
                cmdUpdateFields.Parameters.Add(new SqlParameter("@usage", SqlDbType.Text));
                cmdUpdateFields.Parameters.Add(new SqlParameter("@enabled", SqlDbType.Text));
                cmdUpdateFields.Parameters.Add(new SqlParameter("@isKey", SqlDbType.Text));
                cmdUpdateFields.Parameters.Add(new SqlParameter("@isInfluencing", SqlDbType.Text));
                poolUpdateFields = new CommandPool("UpdateTemplateFieldsDetails", cmdUpdateFields);
            }

            using (PooledCommand cmd = poolUpdateFields.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd,
                    templateID,
                    DataUtil.GetDBArray(fieldIDs),
                    DataUtil.GetDBArray(required),
                    DataUtil.GetDBArray(usage),
                    DataUtil.GetDBArray(enabled),
                    DataUtil.GetDBArray(isKey),
                    DataUtil.GetDBArray(isInfluencing));
            }
        }

        /// <summary>
        /// Enables or disables several templates in one call. The procedure takes a disabled bit,
        /// so the flag is inverted: enable true sends 0, and enable false sends 1.
        /// </summary>
        public static void EnableTemplates(long[] templateIDArr, Boolean enable)
        {
            if (poolEnableTemplates == null)
            {
                SqlCommand cmdEnableTemplates = CustomSqlCommand();
                cmdEnableTemplates.CommandText = "dbo.[TemplateEnable]";
                cmdEnableTemplates.CommandType = CommandType.StoredProcedure;
                cmdEnableTemplates.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                cmdEnableTemplates.Parameters.Add(new SqlParameter("@templateIDs", SqlDbType.VarChar, Int32.MaxValue));
                cmdEnableTemplates.Parameters.Add(new SqlParameter("@disabled", SqlDbType.Bit, 1));
                poolEnableTemplates = new CommandPool("TemplateEnable", cmdEnableTemplates);
            }

            using (PooledCommand cmd = poolEnableTemplates.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, DataUtil.GetDBArray(templateIDArr), !enable);
            }
        }

        /// <summary>
        /// Sends the caller's entity IDs with their time stamps for an account, and returns the
        /// procedure's rows in the first table of a new EntityIDDataSet.
        /// </summary>
        public static EntityIDDataSet TemplatesSendReceive(long accountID, EntityIDDataSet ds)
        {
            if (poolTemplatesSendReceive == null)
            {
                SqlCommand cmdTemplatesSendReceive = CustomSqlCommand();
                cmdTemplatesSendReceive.CommandText = "dbo.[TemplatesSendReceive]";
                cmdTemplatesSendReceive.CommandType = CommandType.StoredProcedure;
                cmdTemplatesSendReceive.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, (byte)0, (byte)0, "", DataRowVersion.Current, null));
                cmdTemplatesSendReceive.Parameters.Add(new SqlParameter("@AccountID", SqlDbType.BigInt, 8));
                cmdTemplatesSendReceive.Parameters.Add(new SqlParameter("@EntityIDs", SqlDbType.Text));
                cmdTemplatesSendReceive.Parameters.Add(new SqlParameter("@TimeStamps", SqlDbType.Text));
                poolTemplatesSendReceive = new CommandPool("TemplatesSendReceive", cmdTemplatesSendReceive);
            }

            using (PooledCommand cmd = poolTemplatesSendReceive.GetCommand())
            {
                EntityIDDataSet retDS = new EntityIDDataSet();
                long[] entityIDs = null;
                int[] tStamps = null;
                // The IDs and stamps are copied into two parallel arrays, so entityIDs[i] and
                // tStamps[i] come from the same row. When ds is null, both arrays stay null and
                // are passed to GetDBArray as null.
                if (ds != null)
                {
                    entityIDs = new long[ds.IDS.Rows.Count];
                    tStamps = new int[ds.IDS.Rows.Count];
                    for (int i = 0; i < ds.IDS.Rows.Count; i++)
                    {
                        entityIDs[i] = ds.IDS[i].EntityID;
                        tStamps[i] = ds.IDS[i].TStamp;
                    }
                }
                CommandUtils.ExecuteQuery(cmd, retDS.Tables[0],
                    accountID, DataUtil.GetDBArray(entityIDs), DataUtil.GetDBArray(tStamps));
                return retDS;
            }
        }

        /// <summary>
        /// Creates a practice for the template and returns the new practice ID. The command comes
        /// from CommandHelper, and its key is also used as the pool name.
        /// </summary>
        public static long CreateTemplatePractice(long templateID, BestPracticeType practiceType, string name, string html)
        {
            if (poolCreateTemplatePractice == null)
            {
                var poolKey = "AddTemplatePractice";
                SqlCommand cmd = CommandHelper.GetCommand(poolKey);
                poolCreateTemplatePractice = new CommandPool(poolKey, cmd);
            }

            using (PooledCommand cmd = poolCreateTemplatePractice.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, templateID, (int)practiceType, name, html);
                // Reads the @PracticeID parameter after the call. The unboxing cast succeeds only
                // if that value holds a long, so a DBNull or any other type throws
                // InvalidCastException.
                return (long)cmd.Parameters["@PracticeID"].Value;
            }
        }

        /// <summary>
        /// Adds an action, identified by the caller's actionGUID string, to a practice of the
        /// template. Practice type and action type are sent as their integer values.
        /// </summary>
        public static void CreateTemplatePracticeAction(long templateID, long practiceID, string actionGUID, BestPracticeActionType actionType)
        {
            if (poolCreateTemplatePracticeActions == null)
            {
                var poolKey = "AddTemplatePracticeAction";
                SqlCommand cmd = CommandHelper.GetCommand(poolKey);
                poolCreateTemplatePracticeActions = new CommandPool(poolKey, cmd);
            }

            using (PooledCommand cmd = poolCreateTemplatePracticeActions.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, templateID, practiceID, actionGUID, (int)actionType);
            }
        }

        /// <summary>
        /// Adds a parameter of the given type and value to the action with this GUID.
        /// </summary>
        public static void CreateTemplatePracticeActionParam(long templateID, string actionGUID, BestPracticeActionParamType paramType, string paramValue)
        {
            if (poolCreateTemplatePracticeActionParams == null)
            {
                var poolKey = "AddTemplatePracticeActionParam";
                SqlCommand cmd = CommandHelper.GetCommand(poolKey);
                poolCreateTemplatePracticeActionParams = new CommandPool(poolKey, cmd);
            }

            using (PooledCommand cmd = poolCreateTemplatePracticeActionParams.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, templateID, actionGUID, (int)paramType, paramValue);
            }
        }

        /// <summary>
        /// Rewrites the type, name and html of an existing practice of the template, found by
        /// practiceID.
        /// </summary>
        public static void UpdateTemplatePractice(long templateID, long practiceID, BestPracticeType practiceType, string name, string html)
        {
            if (poolUpdateTemplatePractice == null)
            {
                var poolKey = "UpdateTemplatePractice";
                SqlCommand cmd = CommandHelper.GetCommand(poolKey);
                poolUpdateTemplatePractice = new CommandPool(poolKey, cmd);
            }

            using (PooledCommand cmd = poolUpdateTemplatePractice.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, templateID, practiceID, (int)practiceType, name, html);
            }
        }

        /// <summary>
        /// Updates the value of the parameter with this type on the action with this GUID.
        /// </summary>
        public static void UpdateTemplatePracticeActionParam(long templateID, string actionGUID, BestPracticeActionParamType paramType, string paramValue)
        {
            if (poolUpdateTemplatePracticeActionParams == null)
            {
                var poolKey = "UpdateTemplatePracticeActionParam";
                SqlCommand cmd = CommandHelper.GetCommand(poolKey);
                poolUpdateTemplatePracticeActionParams = new CommandPool(poolKey, cmd);
            }

            using (PooledCommand cmd = poolUpdateTemplatePracticeActionParams.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, templateID, actionGUID, (int)paramType, paramValue);
            }
        }

        /// <summary>
        /// Removes the action with this GUID from the given practice of the template.
        /// </summary>
        public static void DeleteTemplatePracticeAction(long templateID, long practiceID, string actionGUID)
        {
            if (poolDeleteTemplatePracticeActions == null)
            {
                var poolKey = "DeleteTemplatePracticeAction";
                SqlCommand cmd = CommandHelper.GetCommand(poolKey);
                poolDeleteTemplatePracticeActions = new CommandPool(poolKey, cmd);
            }

            using (PooledCommand cmd = poolDeleteTemplatePracticeActions.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, templateID, practiceID, actionGUID);
            }
        }

        /// <summary>
        /// Removes the parameter with this type from the action with this GUID.
        /// </summary>
        public static void DeleteTemplatePracticeActionParam(long templateID, string actionGUID, BestPracticeActionParamType paramType)
        {
            if (poolDeleteTemplatePracticeActionParams == null)
            {
                var poolKey = "DeleteTemplatePracticeActionParam";
                SqlCommand cmd = CommandHelper.GetCommand(poolKey);
                poolDeleteTemplatePracticeActionParams = new CommandPool(poolKey, cmd);
            }

            using (PooledCommand cmd = poolDeleteTemplatePracticeActionParams.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, templateID, actionGUID, (int)paramType);
            }
        }

        /// <summary>
        /// Loads a state machine by ID into a new DataTable. The table is returned after the pooled
        /// command has been handed back.
        /// </summary>
        public static DataTable GetStateMachine(long machineID)
        {
            if (poolGetStateMachine == null)
            {
                var poolKey = "GetStateMachine";
                SqlCommand cmd = CommandHelper.GetCommand(poolKey);
                poolGetStateMachine = new CommandPool(poolKey, cmd);
            }

            var result = new DataTable();
            using (PooledCommand cmd = poolGetStateMachine.GetCommand())
            {
                CommandUtils.ExecuteQuery(cmd, result, machineID);
            }

            return result;
        }
    }
}
