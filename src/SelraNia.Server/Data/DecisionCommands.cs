/*
 * Reads and writes decisions through stored procedures. Each method builds its SqlCommand template
 * on first use, keeps it in a static CommandPool, and borrows a PooledCommand from that pool for
 * each call. All methods except MoveToRecycleFolder open the thread's ConnectionContext, start a
 * transaction, run their writes plus an activity row, and commit. A SqlException rolls back and
 * rethrows, and the context is closed in every case. Update, cancel and reopen write only after
 * DocCommands.ValidTimestamp accepts the caller's timestamp. FreezeDecision stores principal and
 * document statuses in the decision's Properties bag under "AB_Statuses", and UnfreezeDecision
 * reads them back, passes them to its procedure, then removes that entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

using SelraNia.Common;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Server.Data
{
    /// <summary>
    /// All members are static, so instances of this class carry no state; the shared state is the
    /// set of lazily built command pools below.
    /// </summary>
    public class DecisionCommands : BaseCommands
    {
        #region Private data members

        // database command pool members
        static CommandPool poolCreateDecision = null;
        /// <summary>
        /// Each pool stays null until its method first runs, which builds the command template and
        /// stores it here. Later calls skip the build and only borrow commands from the pool.
        /// </summary>
        static CommandPool poolCancelDecision = null;
        static CommandPool poolMoveToRecycleFolder = null;
        static CommandPool poolReopenDecision = null;
        static CommandPool poolUpdateDecision = null;
        static CommandPool poolFreezeDecision = null;
        static CommandPool poolUnfreezeDecision = null;

        #endregion

        #region CreateDecision

        public static long CreateDecision(long creatorID, long delegateID, DecisionDetails details)
        {
            // Building happens only once per process; every later call reuses the pooled template
            // with the parameter list fixed here.
            if (poolCreateDecision == null) // first time
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[CreateDecision]";
                cmd.CommandType = CommandType.StoredProcedure;
                // The return-value parameter is declared first and receives no argument. The same
                // holds for the trailing @decisionID output.
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4,
                    ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@creator", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@descriptionText", SqlDbType.NVarChar, 1073741823));
                cmd.Parameters.Add(new SqlParameter("@descriptionHtml", SqlDbType.NVarChar, 1073741823));
                cmd.Parameters.Add(new SqlParameter("@subject", SqlDbType.NVarChar, 255));
                cmd.Parameters.Add(new SqlParameter("@reference", SqlDbType.NVarChar, 100));
                // Both recipient parameters receive the value DataUtil.GetDBArray builds from the
                // recipient collections.
                cmd.Parameters.Add(new SqlParameter("@toRecipients", SqlDbType.VarChar, int.MaxValue));
                cmd.Parameters.Add(new SqlParameter("@ccRecipients", SqlDbType.VarChar, int.MaxValue));
                cmd.Parameters.Add(new SqlParameter("@dateStart", SqlDbType.DateTime, 8));
                cmd.Parameters.Add(new SqlParameter("@dateDecision", SqlDbType.DateTime, 8));
                cmd.Parameters.Add(new SqlParameter("@folderID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@templateID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@status", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@priority", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@flags", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@properties", SqlDbType.NVarChar, 1073741823));
                cmd.Parameters.Add(new SqlParameter("@delegatePrivacy", SqlDbType.Int, 1));
                cmd.Parameters.Add(new SqlParameter("@userProperties", SqlDbType.NVarChar, 1073741823));
                cmd.Parameters.Add(new SqlParameter("@fromUser", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@delegate", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@decidedBy", SqlDbType.NVarChar, 255));
                cmd.Parameters.Add(new SqlParameter("@reminder", SqlDbType.DateTime, 8));
                // Output parameter that the caller reads back after execution; it has no matching
                // argument in the ExecuteNonQuery call.
                cmd.Parameters.Add(new SqlParameter("@decisionID", SqlDbType.BigInt, 8, ParameterDirection.Output, false, 0, 0, string.Empty, DataRowVersion.Current, null));
                poolCreateDecision = new CommandPool("CreateDecision", cmd);
            }

            // The using disposes the context when the method leaves, including after the return
            // inside the try.
            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    context.Open();
                    // The insert runs in a transaction, so a SqlException from the procedure
                    // leaves no partial decision behind.
                    context.BeginTransaction();

                    using (PooledCommand pcmd = poolCreateDecision.GetCommand())
                    {
                        // StatusEnum.Published replaces any status in details. A ReminderForMe
                        // that Entity.IsNullDate treats as empty is sent as DBNull, so the column
                        // gets NULL and not a placeholder date.
                        CommandUtils.ExecuteNonQuery(pcmd,
                            creatorID,
                            details.DescriptionText,
                            details.DescriptionHtml,
                            details.Subject,
                            details.Reference,
                            DataUtil.GetDBArray(details.ToRecipients),
                            DataUtil.GetDBArray(details.CcRecipients),
                            details.DateStart,
                            details.DateDecision,
                            details.FolderID,
                            details.TemplateID,
                            StatusEnum.Published,
                            details.Priority,
                            details.Flags,
                            details.Properties,
                            details.DelegatePrivacy,
                            details.UserProperties,
                            creatorID,
                            delegateID,
                            details.Decided_By,
                            Entity.IsNullDate(details.ReminderForMe) ? DBNull.Value : (object)details.ReminderForMe);

                        // The ID is read from the borrowed command before it returns to the pool.
                        // The cast requires the procedure to have set the output to a bigint.
                        long decisionID = (long)pcmd.Parameters["@decisionID"].Value;
                        // Commit comes before the return; the finally block then closes the
                        // context.
                        context.Commit();
                        return decisionID;
                    }
                }
                catch (SqlException)
                {
                    // Only SqlException reaches this block. Any other exception type skips the
                    // rollback and goes straight to the finally block.
                    if (context.InTransaction)
                    {
                        context.Rollback();
                    }

                    // A bare throw keeps the original stack trace for the caller.
                    throw;	// re-throw to outer block
                }
                finally
                {
                    // Runs on success, on the early return and on failure alike.
                    context.Close();
                }
            }
        }
        #endregion

        #region UpdateDecision

        /// <summary>
        /// Updates all or some of the information about the specified Decision  
        /// </summary> 

        public static void UpdateDecision(long decisionID, long userID, DecisionDetails details,
            Decision oldDecision, long delegateID, string paramXML, out long activityID)
        {
            #region prepare and execute doc update
            // t1 holds the document-level fields, keyed by the update procedure's parameter names.
            // Each bit set in details.DetailMask adds one entry and sets the matching
            // TaskDetailsValidFields bit in mask. For example, a DetailMask with Subject and
            // Priority gives @Subject and @Priority, and mask becomes Subject|Priority.
            Hashtable t1 = new Hashtable();
            TaskDetailsValidFields mask = TaskDetailsValidFields.None;

            if ((details.DetailMask & DecisionDetailsValidFields.Subject) != 0)
            {
                t1.Add("@Subject", details.Subject);
                mask |= TaskDetailsValidFields.Subject;
            }
            if ((details.DetailMask & DecisionDetailsValidFields.DescriptionText) != 0)
            {
                t1.Add("@DescriptionText", details.DescriptionText);
                mask |= TaskDetailsValidFields.DescriptionText;
            }
            if ((details.DetailMask & DecisionDetailsValidFields.DescriptionHtml) != 0)
            {
                t1.Add("@DescriptionHtml", details.DescriptionHtml);
                mask |= TaskDetailsValidFields.DescriptionHtml;
            }
            if ((details.DetailMask & DecisionDetailsValidFields.Reference) != 0)
            {
                t1.Add("@Reference", details.Reference);
                mask |= TaskDetailsValidFields.Reference;
            }
            if ((details.DetailMask & DecisionDetailsValidFields.Flags) != 0)
            {
                t1.Add("@Flags", details.Flags);
                mask |= TaskDetailsValidFields.Flags;
            }
            if ((details.DetailMask & DecisionDetailsValidFields.DelegatePrivacy) != 0)
            {
                t1.Add("@DelegatePrivacy", details.DelegatePrivacy);
                mask |= TaskDetailsValidFields.DelegatePrivacy;
            }
            if ((details.DetailMask & DecisionDetailsValidFields.Priority) != 0)
            {
                t1.Add("@Priority", details.Priority);
                mask |= TaskDetailsValidFields.Priority;
            }
            if ((details.DetailMask & DecisionDetailsValidFields.Properties) != 0)
            {
                t1.Add("@Properties", details.Properties);
                mask |= TaskDetailsValidFields.Properties;
            }
            if ((details.DetailMask & DecisionDetailsValidFields.DateStart) != 0)
            {
                // The parameter key and mask flag use StartDate, while the DecisionDetails field
                // is DateStart.
                t1.Add("@StartDate", details.DateStart);
                mask |= TaskDetailsValidFields.StartDate;
            }

            // The identity and audit entries are added only when some field was selected. An empty
            // t1 therefore means the document update is skipped entirely later.
            if (t1.Count > 0)
            {
                t1.Add("@DocID", decisionID);
                t1.Add("@ModifiedBy", userID);
                // Local server time is recorded as the modification time.
                t1.Add("@ModifiedOn", DateTime.Now);
                // The translated TaskDetailsValidFields mask is sent here, not details.DetailMask.
                t1.Add("@UpdateMask", mask);
            }

            #endregion

            #region prepare and execute decision update
            // Only the decision-specific procedure is pooled here; the document update pool comes
            // from DocCommands.GetPoolUpdateDoc.
            if (poolUpdateDecision == null) // first time
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[DecisionUpdate]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@DocID", SqlDbType.BigInt));
                cmd.Parameters.Add(new SqlParameter("@DecidedOn", SqlDbType.DateTime));
                cmd.Parameters.Add(new SqlParameter("@DecidedBy", SqlDbType.NVarChar, 255));
                cmd.Parameters.Add(new SqlParameter("@UpdateMask", SqlDbType.Int));
                poolUpdateDecision = new CommandPool("DecisionUpdate", cmd);
            }

            // t2 holds the fields stored by DecisionUpdate, currently the decision date and the
            // decided-by text.
            Hashtable t2 = new Hashtable();
            if ((details.DetailMask & DecisionDetailsValidFields.DateDecision) != 0)
            {
                t2.Add("@DecidedOn", details.DateDecision);
            }
            if ((details.DetailMask & DecisionDetailsValidFields.Decided_By) != 0)
            {
                t2.Add("@DecidedBy", details.Decided_By);
            }

            if (t2.Count > 0)
            {
                t2.Add("@DocID", decisionID);
                // This mask is details.DetailMask unchanged. If Subject is also set, its bit
                // travels to DecisionUpdate alongside the DateDecision and Decided_By bits.
                t2.Add("@UpdateMask", details.DetailMask);
            }
            #endregion

            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    context.Open();
                    context.BeginTransaction();

                    // activityID is set before the timestamp check. If the check fails, no write
                    // or commit happens, it stays 0, and the open transaction ends when the
                    // context is closed.
                    activityID = 0;

                    #region save changes and record activity

                    // All writes depend on DocCommands.ValidTimestamp accepting
                    // oldDecision.Timestamp for this decision. The check runs inside the same
                    // transaction as the writes.
                    if (DocCommands.ValidTimestamp(decisionID, oldDecision.Timestamp))
                    {
                        if (t1.Count > 0)
                        {
                            // The document update, the decision update and the activity insert
                            // share one transaction, so a SqlException in any of them rolls back
                            // all three.
                            using (PooledCommand pcmd = DocCommands.GetPoolUpdateDoc().GetCommand())
                            {
                                CommandUtils.ExecuteNonQuery(pcmd, t1);
                            }
                        }

                        if (t2.Count > 0)
                        {
                            using (PooledCommand pcmd = poolUpdateDecision.GetCommand())
                            {
                                CommandUtils.ExecuteNonQuery(pcmd, t2);
                            }
                        }

                        // insert into Activity
                        activityID = StandAloneCommands.AddActivity(decisionID,
                            userID, delegateID, ActivityTypeEnum.DecisionUpdate, string.Empty, string.Empty, paramXML);

                        // Commit is reached only on the valid-timestamp path.
                        context.Commit();
                    }
                    #endregion
                }
                catch (SqlException)
                {
                    if (context.InTransaction)
                    {
                        context.Rollback();
                    }

                    throw;	// re-throw to outer block
                }
                finally
                {
                    context.Close();
                }
            }
        }
        #endregion

        #region CancelDecision

        /// <summary>
        /// Cancels the specified decision. 
        /// </summary>

        /// <param name="decisionID">Unique ID of the decision</param>
        /// <param name="timeStamp">Timestamp of the decision before locking; for validating the timestamp.</param>
        /// <param name="accountID">The account marking the decision as cancelled</param>
        /// <param name="comment">Plain text comment about the canceled decision</param>
        /// <param name="richComment">HTML comment about the canceled decision</param>
        /// <param name="changeStatusToCancel">Changes the decision status to cancelled</param>
        /// <param name="moveToRecycle">if true then moves the decision to the Recycle bin for the user</param>
        /// <param name="paramsXML">XML of the parameters sent by the client</param>
        /// <param name="activityID">output activityID</param> 
        public static void CancelDecision(long decisionID, long timeStamp, long accountID,
            long delegateID, string comment, string richComment,
            bool changeStatusToCancel, bool moveToRecycle, string paramsXML, out long activityID)
        {
            // The DecisionCancel template takes the document ID, account, plain comment and two
            // bit flags. The rich comment is not sent to it; it goes only to the activity row.
            if (poolCancelDecision == null) // first time
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[DecisionCancel]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue,
                    false, 0, 0, string.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@comment", SqlDbType.NVarChar, 1073741823));
                cmd.Parameters.Add(new SqlParameter("@moveToRecycle", SqlDbType.Bit, 1));
                cmd.Parameters.Add(new SqlParameter("@changeStatusToCancel", SqlDbType.Bit, 1));
                poolCancelDecision = new CommandPool("DecisionCancel", cmd);
            }

            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    context.Open();
                    context.BeginTransaction();

                    activityID = 0;
                    // When the timestamp is rejected, the method returns normally with activityID
                    // 0 and nothing written.
                    if (DocCommands.ValidTimestamp(decisionID, timeStamp))
                    {
                        using (PooledCommand pcmd = poolCancelDecision.GetCommand())
                        {
                            // The arguments follow the declared order docID, accountID, comment,
                            // moveToRecycle, changeStatusToCancel. Each bool is turned into 1 or 0
                            // for its Bit parameter.
                            CommandUtils.ExecuteNonQuery(pcmd, decisionID, accountID, comment,
                                ((moveToRecycle) ? 1 : 0), ((changeStatusToCancel) ? 1 : 0));
                        }

                        // insert into Activity
                        activityID = StandAloneCommands.AddActivity(decisionID,
                            accountID, delegateID, ActivityTypeEnum.DecisionDelete, comment, richComment, paramsXML);

                        // The cancel is logged as ActivityTypeEnum.DecisionDelete, with both
                        // comment forms and the client parameter XML.
                        context.Commit();
                    }
                }
                catch (SqlException)
                {
                    if (context.InTransaction)
                    {
                        context.Rollback();
                    }

                    throw;	// re-throw to outer block
                }
                finally
                {
                    context.Close();
                }
            }
        }
        #endregion

        #region ReopenDecision

        /// <summary>
        /// Reopen a closed decision.
        /// </summary> 
        /// <param name="accountID">The account opening the closed decision.</param>
        /// <param name="delegateID">User ID of the delegate.</param>
        /// <param name="decisionID">Unique ID of the decision</param>
        /// <param name="timeStamp">Timestamp of the decision before locking; for validating the timestamp.</param>
        /// <param name="paramsXML">XML of the parameters sent by the client</param>
        /// <param name="activityID">output activityID</param> 
        public static void ReopenDecision(long accountID, long delegateID, long decisionID, 
            int timeStamp, string paramsXML, out long activityID)
        {
            // The DecisionReopen template takes only the decision and account IDs; the delegate is
            // used only for the activity row.
            if (poolReopenDecision == null) // first time
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[DecisionReopen]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue,
                    false, 0, 0, string.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@decisionID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
                poolReopenDecision = new CommandPool("DecisionReopen", cmd);
            }

            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    context.Open();
                    context.BeginTransaction();

                    activityID = 0;
                    // Same timestamp gate as cancel: a rejected timestamp leaves activityID at 0
                    // and commits nothing.
                    if (DocCommands.ValidTimestamp(decisionID, timeStamp))
                    {
                        using (PooledCommand pcmd = poolReopenDecision.GetCommand())
                        {
                            // The arguments follow the declared order: decisionID, then accountID.
                            CommandUtils.ExecuteNonQuery(pcmd, decisionID, accountID);
                        }

                        // insert into Activity
                        activityID = StandAloneCommands.AddActivity(decisionID,
                            accountID, delegateID, ActivityTypeEnum.DecisionReopen, string.Empty, string.Empty, paramsXML);

                        context.Commit();
                    }
                }
                catch (SqlException)
                {
                    if (context.InTransaction)
                    {
                        context.Rollback();
                    }

                    throw;	// re-throw to outer block
                }
                finally
                {
                    context.Close();
                }
            }
        }
        #endregion

        #region MoveToRecycleFolder
        /// <summary>
        /// Runs DocMoveToRecycleByRecipient for one account. Unlike the other methods, it opens no
        /// ConnectionContext or transaction, checks no timestamp and adds no activity row.
        /// </summary>
        public static void MoveToRecycleFolder(long decisionID, long accountID)
        {
            if (poolMoveToRecycleFolder == null) // first time
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[DocMoveToRecycleByRecipient]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4,
                    ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
                poolMoveToRecycleFolder = new CommandPool("DocMoveToRecycleByRecipient", cmd);
            }

            using (PooledCommand pcmd = poolMoveToRecycleFolder.GetCommand())
            {
                // The arguments map to @docID and @accountID in that order.
                CommandUtils.ExecuteNonQuery(pcmd, decisionID, accountID);
            }
        }
        #endregion

        #region FreezeDecision
        /// <summary>
        /// Freezes a decision by saving current statuses into its Properties bag, storing that bag,
        /// running DecisionFreeze, and logging a DecisionFreeze activity, all in one transaction.
        /// The acting account and user come from the thread session, not from parameters.
        /// UnfreezeDecision later depends on the two "AB_Statuses" keys written here.
        /// </summary>
        public static void FreezeDecision(Decision decision, string comment, string richComment)
        {
            if (poolFreezeDecision == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[DecisionFreeze]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, 
                    false, 0, 0, string.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@DecisionID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@AccountID", SqlDbType.BigInt, 8));
                poolFreezeDecision = new CommandPool("DecisionFreeze", cmd);
            }

            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    context.Open();
                    context.BeginTransaction();

                    // The session supplies the account for ModifiedBy and the procedure, and the
                    // user for the activity row.
                    CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

                    // build the statuses string
                    System.Text.StringBuilder statuses = new System.Text.StringBuilder();
                    // Builds "principalID=status," for each principal whose UserStatus is not Pro;
                    // those principals are left out of the snapshot. For example, principals 12
                    // (status 3), 15 (Pro) and 20 (status 1) produce "12=3,20=1,", and the
                    // trailing comma is cut off when the value is stored. No qualifying principals
                    // stores an empty string.
                    foreach (DocPrincipal p in decision.DocPrincipals)
                    {
                        if (p.UserStatus != DocUserStatusEnum.Pro)
                            statuses.Append(string.Format("{0}={1},", p.PrincipalID, (int)p.UserStatus));
                    }

                    // save the original statuses in the Properties bag
                    decision.Properties["AB_Statuses"]["AB_Statuses_Frozen"] = statuses.Length > 0 ? statuses.ToString().Substring(0, statuses.Length - 1) : string.Empty;

                    // save the original Doc Status in the Properties bag
                    decision.Properties["AB_Statuses"]["AB_Statuses_Status"] = ((int)decision.Status).ToString();

                    // save the updated Properties bag
                    Hashtable t1 = new Hashtable();
                    t1.Add("@DocID", decision.EntityID);
                    t1.Add("@ModifiedBy", session.AccountID);
                    t1.Add("@ModifiedOn", DateTime.Now);
                    // The caller's Decision object is changed in memory before any write. A
                    // rollback does not undo the "AB_Statuses" entries added to it.
                    t1.Add("@Properties", decision.Properties.ToXml());
                    t1.Add("@UpdateMask", DecisionDetailsValidFields.Properties);
                    // Only the Properties column is updated, selected by an UpdateMask of
                    // DecisionDetailsValidFields.Properties through the shared document update
                    // pool.
                    using (PooledCommand pcmd = DocCommands.GetPoolUpdateDoc().GetCommand())
                    {
                        CommandUtils.ExecuteNonQuery(pcmd, t1);
                    }

                    // update docprincipal statuses
                    using (PooledCommand pcmd = poolFreezeDecision.GetCommand())
                    {
                        // The arguments map to @DecisionID and @AccountID in that order.
                        CommandUtils.ExecuteNonQuery(pcmd, decision.EntityID, session.AccountID);
                    }

                    // insert into Activity
                    StandAloneCommands.AddActivity(decision.EntityID, session.AccountID,
                        session.UserID, ActivityTypeEnum.DecisionFreeze, comment, richComment, string.Empty);

                    // The activity ID returned above is discarded, since this method has no out
                    // parameter.
                    context.Commit();
                }
                catch (SqlException)
                {
                    if (context.InTransaction)
                    {
                        context.Rollback();
                    }

                    throw;	// re-throw to outer block
                }
                finally
                {
                    context.Close();
                }
            }
        }
        #endregion

        #region UnfreezeDecision
        /// <summary>
        /// Reverses FreezeDecision. It parses the saved "id=status" list into two parallel arrays,
        /// passes them with the saved document status to DecisionUnfreeze, removes the
        /// "AB_Statuses" entry, and stores the trimmed Properties bag, all in one transaction with
        /// an activity row.
        /// </summary>
        public static void UnfreezeDecision(Decision decision, string comment, string richComment)
        {
            if (poolUnfreezeDecision == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[DecisionUnfreeze]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, 
                    false, 0, 0, string.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@DecisionID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@AccountID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@Status", SqlDbType.Int, 4));
                // @UserIDs and @OriginalStatuses carry parallel arrays: the status at index i
                // belongs to the principal at index i.
                cmd.Parameters.Add(new SqlParameter("@UserIDs", SqlDbType.Text));
                cmd.Parameters.Add(new SqlParameter("@OriginalStatuses", SqlDbType.Text));
                poolUnfreezeDecision = new CommandPool("DecisionUnfreeze", cmd);
            }

            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    context.Open();
                    context.BeginTransaction();

                    CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

                    // get statuses
                    string statuses = decision.Properties["AB_Statuses"].AsString("AB_Statuses_Frozen", string.Empty);
                    // A missing frozen list defaults to an empty string. Split then yields one
                    // empty element, which the length check skips, so both lists stay empty.
                    string[] ss = statuses.Split(new char[] { ',' });
                    List<long> l1 = new List<long>();
                    List<int> l2 = new List<int>();

                    for (int i = 0; i < ss.Length; i++)
                    {
                        // For "12=3,20=1", the loop yields l1 = [12, 20] and l2 = [3, 1]. Pieces
                        // that are not exactly name=value are ignored.
                        string[] nv = ss[i].Split(new char[] { '=' });
                        if (nv.Length == 2)
                        {
                            // A non-numeric piece throws FormatException, which is not a
                            // SqlException. So no rollback is issued here; the context is just
                            // closed.
                            l1.Add(long.Parse(nv[0]));
                            l2.Add(int.Parse(nv[1]));
                        }
                    }

                    // update docprincipal statuses
                    using (PooledCommand pcmd = poolUnfreezeDecision.GetCommand())
                    {
                        // The document status saved at freeze time is parsed back to an int and
                        // sent as @Status, ahead of the two arrays. This call runs before the
                        // snapshot is removed from the bag.
                        CommandUtils.ExecuteNonQuery(pcmd, decision.EntityID, session.AccountID,
                            int.Parse(decision.Properties["AB_Statuses"]["AB_Statuses_Status"]),
                            DataUtil.GetDBArray(l1.ToArray()), DataUtil.GetDBArray(l2.ToArray()));
                    }

                    // remove statuses from decision properties
                    decision.Properties.Remove("AB_Statuses");

                    // save the updated Properties bag
                    Hashtable t1 = new Hashtable();
                    // The stored bag no longer contains "AB_Statuses", so a second unfreeze finds
                    // an empty list.
                    t1.Add("@DocID", decision.EntityID);
                    t1.Add("@ModifiedBy", session.AccountID);
                    t1.Add("@ModifiedOn", DateTime.Now);
                    t1.Add("@Properties", decision.Properties.ToXml());
                    t1.Add("@UpdateMask", DecisionDetailsValidFields.Properties);
                    using (PooledCommand pcmd = DocCommands.GetPoolUpdateDoc().GetCommand())
                    {
                        CommandUtils.ExecuteNonQuery(pcmd, t1);
                    }

                    // insert into Activity
                    StandAloneCommands.AddActivity(decision.EntityID, session.AccountID,
                        session.UserID, ActivityTypeEnum.DecisionUnfreeze, comment, richComment, string.Empty);

                    // The activity ID is discarded, and all writes commit together here.
                    context.Commit();
                }
                catch (SqlException)
                {
                    if (context.InTransaction)
                    {
                        context.Rollback();
                    }

                    throw;	// re-throw to outer block
                }
                finally
                {
                    context.Close();
                }
            }
        }
        #endregion
    }
}
