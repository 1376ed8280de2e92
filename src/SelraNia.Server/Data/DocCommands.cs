/*
 * Server-side data access for documents (items). It runs stored procedures and a few text queries
 * that change a document's users, parents, folders, custom fields, attachments, timestamps and
 * flags, and it reads back ID lists, rights, brief item info and key-field matches. Most methods
 * build one SqlCommand into a static CommandPool on their first call, then borrow a command from
 * that pool on every call and pass argument values in the order the parameters were declared. Many
 * write methods share one shape on the ConnectionContext: Open, BeginTransaction, execute, Commit,
 * then Rollback on SqlException and Close in finally. A few readers walk a SqlDataReader directly,
 * and a few go through Dapper on a new SqlConnection or through NPoco's shared database object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using static SelraNia.Server.Data.Dashboard.SettingsModal;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using Dapper;
using NPoco;
using SelraNia.Common.Entities.Objects.Appointment;
using AttachmentData = SelraNia.Common.Entities.AttachmentData;

namespace SelraNia.Server.Data
{
  /// <summary>
  /// Declares only static members. Its state is the set of lazily built command pools plus the
  /// timestamp-validation flag, which the static constructor reads once.
  /// </summary>
  public class DocCommands : BaseCommands
  {
    /// <summary>
    /// Read-only after the static constructor runs. When it is false, ValidTimestamp skips the
    /// database and reports every timestamp as valid.
    /// </summary>
    private static readonly bool validateTimestamps = false;
    /// <summary>
    /// Runs once, before the class is first used. The TimestampValidation setting under
    /// SelraNia.Server turns checking on only when it equals 1. A missing setting falls back to 0,
    /// and any exception while reading the settings is logged and leaves checking off.
    /// </summary>
    static DocCommands()
    {
      try
      {
          validateTimestamps = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("TimestampValidation", 0) // default = disbled
                                == 1; // 1 = enabled
      }
      catch (Exception e)
      {
        SelraNia.Common.Logging.Log.GetLog().Error(String.Format("Failed to read {0}.{1} system settings.", "SelraNia.Server", "TimestampValidation", e));
        validateTimestamps = false;
      }
    }
    /// <summary>
    /// Each pool below wraps one prepared SqlCommand. The method that needs it builds the command
    /// on its first call, while the field is still null. Every later call borrows a command from
    /// the same pool instead of declaring the parameters again.
    /// </summary>
    private static CommandPool poolAddDocUsers = null;
    private static CommandPool poolRemoveDocUsers = null;
    private static CommandPool poolDocSetDirty = null;
    private static CommandPool poolSetProperties = null;
    private static CommandPool poolSetUserProperties = null;
    private static CommandPool poolGetAttachmentsPermissions = null;
    private static CommandPool poolGetParentsDoc = null;
    private static CommandPool poolGetSubDocs = null;
    private static CommandPool poolAddToParent = null;
    private static CommandPool poolRemoveFromParent = null;
    private static CommandPool poolMoveToFolder = null;
    private static CommandPool poolPublishDoc = null;
    private static CommandPool poolParentUpdateStatus = null;
    private static CommandPool poolDeleteDraftDocument = null;
    private static CommandPool poolAddCustomField = null;
    private static CommandPool poolValidTStamp = null;
    private static CommandPool poolUpdateUsers = null;	
    private static CommandPool poolDocAccessRight = null;
    private static CommandPool poolHasImplicitRight = null;
    private static CommandPool poolHasImplicitRightArchive = null;
    private static CommandPool poolAddAttachment = null;
    private static CommandPool poolCopyAttachments = null;
    private static CommandPool poolDeleteAttachment = null;
    private static CommandPool poolUpdateAttachment = null;
    private static CommandPool poolUpdateAttachmentPermission = null;
    private static CommandPool poolDeleteAttachmentPermissions = null;
    private static CommandPool poolGetAttachmentData = null;
    private static CommandPool poolCopyAttachment = null;
    private static CommandPool poolDeleteAttachmentsList = null;
    private static CommandPool poolSetAccountDirtyState = null;
    private static CommandPool poolFirstReadAsDelegate = null;
    private static CommandPool poolDocumentsSendReceive = null;
    private static CommandPool poolUpdateCustomField = null;
    private static CommandPool poolUpdateNumeratorParentDocIDBookmark = null;
    private static CommandPool poolUpdateNumeratorParentDocIDValue = null;
    private static CommandPool poolStartItem = null;
    private static CommandPool poolUpdateDetailsTimestamp = null;
    private static CommandPool poolUpdateDocsTStamp = null;
    private static CommandPool poolUpdateScheduleDate = null;
    private static CommandPool poolDocIDsByReferences = null;
    private static CommandPool poolGetProcessItems = null;
    private static CommandPool poolDocSetDeletedState = null;
    private static CommandPool poolUpdateUserReminders = null;
    private static CommandPool poolGetItemsBreifInfo = null;
    private static CommandPool poolSetChildrenOrdinal = null;
    private static CommandPool poolGetPrincipalsItemInArchive = null;
    private static CommandPool GetCustomFieldsByKeyFields = null;
    private static CommandPool poolRollbackCreateItem = null;
    private static CommandPool poolSetIsRead=null;


    /// <summary>
    /// Undoes a document creation through the RollbackCreateItem procedure. Zero or negative IDs
    /// return without touching the database, so an ID that was never assigned has no effect.
    /// </summary>
    public static void RollbackCreateItem(long docID)
    {
      if (docID > 0)
      {
        if (poolRollbackCreateItem == null)
        {

          SqlCommand command = CustomSqlCommand();
          command.CommandText = "dbo.[RollbackCreateItem]";
          command.CommandType = CommandType.StoredProcedure;
          // The return-value slot comes first; the single argument passed below fills @DocID.
          command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
          command.Parameters.Add(new SqlParameter("@DocID", SqlDbType.BigInt, 8));
          poolRollbackCreateItem = new CommandPool("RollbackCreateItem", command);
        }
        using (PooledCommand command = poolRollbackCreateItem.GetCommand())
        {
          CommandUtils.ExecuteNonQuery(command, docID);
        }
      }
    }

    /// <summary>
    /// Executes the given SQL text as a non-query. It neither opens nor commits a transaction
    /// itself; it only attaches whatever transaction the current context holds at that moment.
    /// </summary>
    public static void RunDynamicSql(string sql)
    {
      SqlCommand command = CustomSqlCommand();
      command.CommandText = sql;
      command.CommandType = CommandType.Text;
      using (ConnectionContext context = ConnectionContext.Current)
      {
        // Copies the context's current transaction, which may be null, onto the command before the
        // using block disposes the context.
        command.Transaction = context.Transaction;
      }
      CommandUtils.ExecuteNonQuery(command);
    }

    /// <summary>
    /// Finds documents of one template whose linked custom field points at docID. The field's
    /// StringValue matches when it ends in "|docID" or contains "|docID||" followed by more text.
    /// For docID 42, both "A|42" and "A|42||B" match, but "A|420" does not.
    /// </summary>
    public static List<long> GetLinkedDocIDsByItem(long? templateID, long linkedFieldID, long docID)
    {
      Log.GetLog().DebugFormat("Entering GetLinkedDocIDsByItem, templateID: {0}, linkedFieldID: {1}, docID: {2}", templateID, linkedFieldID, docID);
      SqlCommand command = CustomSqlCommand();
      var dataset = new List<long>();
      // The three IDs are formatted into the statement text. The result column is aliased EntityID
      // so the rows fit EntityIDDataSet.IDS.
      string sqlScript = string.Format("SELECT D.DocID AS [EntityID] FROM ABDocs D " +
                                            "INNER JOIN ABCustomFields CF ON CF.DocID = D.DocID AND CF.FieldID = {0} " +
                                            "WHERE CustomTemplateID = {1} AND (CF.StringValue LIKE '%|{2}' OR CF.StringValue LIKE '%|{2}||%')", linkedFieldID, templateID, docID);
      Log.GetLog().Debug("GetLinkedDocIDsByItem - SQL:" + sqlScript);
      command.CommandText = sqlScript;
      command.CommandType = CommandType.Text;

      command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.BigInt, 8, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          // The read runs in its own transaction. Rows are copied into the list only after Commit.
          // On SqlException the transaction is rolled back and the exception is rethrown, and the
          // context is closed on both paths.
          context.BeginTransaction();

          EntityIDDataSet retValues = new EntityIDDataSet();
          CommandUtils.ExecuteQuery(command, retValues.IDS);

          context.Commit();

          foreach (EntityIDDataSet.IDSRow row in retValues.IDS.Rows)
          {
            dataset.Add(row.EntityID);
          }
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }

          throw;
        }
        finally
        {
          context.Close();
        }
      }

      Log.GetLog().DebugFormat("Exiting GetLinkedDocIDsByItem, res: {0}", "[" + string.Join(",", dataset) + "]");
      return dataset;
    }

    /// <summary>
    /// Compares the caller's timestamp with the stored one and returns true only when they are
    /// equal. With validation off, it returns true without a query. Example: the caller read 17 and
    /// the stored value is now 18, so the result is false.
    /// </summary>
    public static bool ValidTimestamp(long docID, long oldTStamp)
    {
      if (validateTimestamps)
      {
        if (poolValidTStamp == null)
        {
          SqlCommand command = CustomSqlCommand();
          command.CommandText = "dbo.[GetDocTimestamp]";
          command.CommandType = CommandType.StoredProcedure;
          command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
          command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
          command.Parameters.Add(new SqlParameter("@timestamp", SqlDbType.BigInt, 8, ParameterDirection.Output, false, 0, 0, "", DataRowVersion.Current, null));
          poolValidTStamp = new CommandPool("GetDocTimestamp", command);
        }

        using (PooledCommand command = poolValidTStamp.GetCommand())
        {
          CommandUtils.ExecuteNonQuery(command, docID);
          // The procedure returns the timestamp through the @timestamp output parameter, which is
          // read after execution. A DBNull value there would fail the cast to long with
          // InvalidCastException.
          long newTStamp = (long)command.Parameters["@timestamp"].Value; 
          return oldTStamp == newTStamp;
        }
      }
      else
      {
        return true;
      }
    }

    /// <summary>
    /// Loads the permission rows for a set of attachments in one round trip. DataUtil.GetDBArray
    /// packs the IDs into one string, and dbo.GetLongArray expands it on the server. A null
    /// PrincipalID comes back as 0.
    /// </summary>
    public static DataTable GetAttachmentsPermissions(List<long> attachIDs)
    {
      if (poolGetAttachmentsPermissions == null)
      {
        SqlCommand command = CustomSqlCommand();
        string cmdText = @"SELECT  PermissionID ,AttachID , PermissionType ,ISNULL(PrincipalID , 0) AS PrincipalID   FROM ABAttachentPermissions WHERE AttachID IN(SELECT VALUE FROM dbo.GetLongArray(@AttachIDs))";
        command.CommandText = cmdText;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@AttachIDs", SqlDbType.NVarChar, 1073741823));
        command.CommandType = CommandType.Text;
        poolGetAttachmentsPermissions = new CommandPool("GetAttachmentsPermissions", command);
      }

      using (PooledCommand command = poolGetAttachmentsPermissions.GetCommand())
      {
        DataTable dt = new DataTable();
        // A new DataTable is filled on each call, so the caller owns the returned table.
        CommandUtils.ExecuteQuery(command, dt, DataUtil.GetDBArray(attachIDs.ToArray()));
        return dt;
      }
    }

    /// <summary>
    /// Attaches a custom field to a document and seeds it with the field's default value.
    /// AddCustomFieldToDoc runs first; CustomFieldUpdate runs afterwards only when a default was
    /// found. Both share one transaction, so a failed default update also rolls back the new field
    /// row.
    /// </summary>
    public static void AddCustomField(long principalID, Field field, long docID, Template docTemplate)
    {
      // Both pools must exist before commands are borrowed below. The update pool is built by
      // PreparePoolUpdateCustomField only if it is still null.
      ensureAddCustomFieldPool();
      if (poolUpdateCustomField == null)
      {
        PreparePoolUpdateCustomField();
      }
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          string stringValue = "";
          long intValue = 0;
          float floatValue = 0;
          DateTime dateValue = Entity.NULL_DATE;
          // Collects named parameter values for CustomFieldUpdate. It stays empty when the field
          // has no usable default, and an empty table skips the update step.
          Hashtable hash = new Hashtable();
             
          switch (field.DataType)
          {
            case FieldDataTypeEnum.Text:
            case FieldDataTypeEnum.UserName:
              // Text and UserName differ only in the property group the default is read from. Both
              // store into @StringValue under the Text mask, and an empty default writes nothing.
              if (field.DataType == FieldDataTypeEnum.Text)
              {
                stringValue = field.GetProperty("AB_Text", "AB_Text_DefaultValue", "");
              }
              else if (field.DataType == FieldDataTypeEnum.UserName)
              {
                stringValue = field.GetProperty("AB_User", "AB_Text_DefaultValue", "");
              }
              if (!String.IsNullOrEmpty(stringValue))
              {
                hash.Add("@StringValue", stringValue);
                hash.Add("@UpdateMask", (int)FieldDataTypeEnum.Text);
              }
              break;
            case FieldDataTypeEnum.Bool:
              // -1 is the "no default" sentinel for Bool. Any other value, such as 0 or 1, is
              // written to @IntValue under the Bool mask.
              intValue = field.GetProperty("AB_Bool", "AB_Bool_DefaultValue", -1);
              if (intValue != -1)
              {
                hash.Add("@IntValue", intValue);
                hash.Add("@UpdateMask", (int)FieldDataTypeEnum.Bool);
              }
              break;
            case FieldDataTypeEnum.Numeric:
              // float.MinValue marks a missing numeric default, so only a real default reaches
              // @FloatValue.
              floatValue = field.GetProperty("AB_Numeric", "AB_Numeric_DefaultValue", float.MinValue);
              if (floatValue != float.MinValue)
              {
                hash.Add("@FloatValue", floatValue);
                hash.Add("@UpdateMask", (int)FieldDataTypeEnum.Numeric);
              }
              break;
            case FieldDataTypeEnum.DateTime:
              // A date default is stored as a day offset from now rather than a fixed date.
              // ValidateDateFieldDefaultValue turns the text into a day count: a result of 3 gives
              // now plus three days, and 0 gives the current moment. An empty default writes
              // nothing.
              string defValue = field.GetProperty("AB_Date", "AB_Date_DefaultValue", string.Empty);
              if (defValue.Equals(string.Empty))
              {
                dateValue = Entity.NULL_DATE;
              }
              else
              {
                dateValue = DateTime.Now;
                int daysToAdd = SelraNia.Common.Utilities.Validation.ValidateDateFieldDefaultValue(defValue);
                if (daysToAdd != 0)
                {
                  dateValue = dateValue.AddDays(daysToAdd);
                }
                hash.Add("@DateValue", dateValue);
                hash.Add("@UpdateMask", (int)FieldDataTypeEnum.DateTime);
              }
              break;
            case FieldDataTypeEnum.Lookup:
              // The default lookup comes first from the field property. If that is missing, the
              // first value returned by GetDefaultLookupFields is used. The value goes into
              // @IntValue under the Bool mask, the same pairing SetCustomFieldValues uses for
              // lookups.
              intValue = field.GetProperty("AB_Numeric", "AB_Numeric_DefaultValue", long.MinValue);
              if (intValue == long.MinValue)
              {
                var fields = GetDefaultLookupFields(field);
                if (fields.Count > 0)
                {
                  intValue = fields[0].LookupID;
                }
              }
              // Lookup and multi-lookup defaults are applied only to shared rows (principalID 0).
              // Rows for a specific principal get no lookup default.
              if (intValue != long.MinValue && principalID == 0) //For the PrincipalID we set 0
              {
                hash.Add("@IntValue", intValue);
                hash.Add("@UpdateMask", (int)FieldDataTypeEnum.Bool);
              }
              break;
            case FieldDataTypeEnum.MultiLookup:
              // When no default string is set, the default lookup IDs are joined with commas after
              // duplicates are removed. For example, lookups 5, 7, 5 become "5,7".
              stringValue = field.GetProperty("AB_MultiLookup", "AB_Text_DefaultValue", string.Empty);
              if (stringValue == string.Empty)
              {
                var fields = GetDefaultLookupFields(field);
                if (fields.Count > 0)
                {
                  var lookups = new List<string>(fields.Count);
                  foreach (var f in fields)
                  {
                    if (!lookups.Contains(f.LookupID.ToString()))
                    {
                      lookups.Add(f.LookupID.ToString());
                    }
                  }
                  stringValue = String.Join(",", lookups.ToArray());
                }
              }
              if (!String.IsNullOrEmpty(stringValue) && principalID == 0) //For the PrincipalID we set 0
              {
                hash.Add("@StringValue", stringValue);
                hash.Add("@UpdateMask", (int)FieldDataTypeEnum.Text);
              }
              break;
          }
          // Key values are added only once a value exists, so the table stays empty when no
          // default applies.
          if (hash.Count > 0)
          {
            hash.Add("@DocID", docID);
            hash.Add("@FieldID", field.EntityID);
            hash.Add("@PrincipalID", principalID);
          }

          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolAddCustomField.GetCommand())
          {
            // The field row is created before the optional update, so the default is written to a
            // field that is already attached.
            CommandUtils.ExecuteNonQuery(command, docID, principalID, field.EntityID);
          }

          if (hash.Count > 0)
          {
            using (PooledCommand updateCommand = poolUpdateCustomField.GetCommand())
            {
              CommandUtils.ExecuteNonQuery(updateCommand, hash);
            }
          }
          context.Commit();
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    /// <summary>
    /// Reads the field's default lookup values through NPoco. The SQL object comes from the TopSql
    /// stored-procedure helper, and the database object from BaseModal.GetStaticDB.
    /// </summary>
    public static List<ABLookupValue> GetDefaultLookupFields(Field field)
    {
      NPoco.Sql sql = Shared.Web.Common.Entities.TopSql.StoredProcedures.SelraNia.GetDefaultLookupFields(field.EntityID);
      var db = Server.Data.Dashboard.BaseModal.GetStaticDB();
      var res = db.Fetch<ABLookupValue>(sql);

      return res;
    }

    /// <summary>
    /// Returns a field's lookup values ordered by SortOrder. Only the first relation whose FieldID
    /// matches is used; if none matches, or no relations come back, the result is empty. Values
    /// that share a SortOrder are logged and all but the first are dropped: orders 2, 1, 2 give the
    /// value with 1 and the first value with 2.
    /// </summary>
    public static ICollection<LookupValue> GetLookupFields(Field field)
    {
      SortedDictionary<long, LookupValue> dataset = new SortedDictionary<long, LookupValue>();
      FieldLookupRelation[] relations = FieldCommands.GetFieldLookupRelations(new long[] { field.EntityID });
      long index = -1;
      // The condition index == -1 stops the loop at the first match. The null check lets a null
      // relations array fall straight through to an empty result.
      for (int i = 0; relations != null && i < relations.Length && index == -1; i++)
      {
        if (relations[i].FieldID == field.EntityID)
        {
          index = i;
        }
      }

      if (index != -1)
      {
        List<LookupValue> lookupValues = LookupValueCache.GetLookupValues(relations[index].LookupIDs);
        foreach (LookupValue lookup in lookupValues)
        {
          if (dataset.ContainsKey(lookup.SortOrder))
          {
            Log.GetLog().Error("GetLookupFields Got a duplicate sort order for field " + field.EntityID + " lookup id: " + lookup.FieldID + " Sort order: " + lookup.SortOrder);
            continue;
          }
          dataset.Add(lookup.SortOrder, lookup);
        }
      }
      return dataset.Values;
    }

    /// <summary>
    /// Replaces a document's users for one role in a single transaction. It removes removeUsers,
    /// then adds recipients via UpdateDocUsers, then optionally records one Update activity. An
    /// empty array skips its step.
    /// </summary>
    public static void UpdateUsers(
      long docID, 
      long accountID, 
      long[] recipients, 
      long[] removeUsers, 
      DocRightsEnum role,
      long delegateID, 
      string paramsXML,
      out long activityID,
      bool addActivity = true)
    {
      if (poolUpdateUsers == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[UpdateDocUsers]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@modifiedBy", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@userString", SqlDbType.VarChar, Int32.MaxValue));
        command.Parameters.Add(new SqlParameter("@userAccessRight", SqlDbType.Int, 4));
        poolUpdateUsers = new CommandPool("UpdateDocUsers", command);
      }
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();

          // The out parameter must be assigned on every path. It stays 0 unless an activity is
          // recorded below.
          activityID = 0;
          if (removeUsers.Length > 0) //remove users
          {
            // addActivity is false here, so the removal records no activity of its own; only the
            // activity added further down is kept.
            RemoveDocUsers(docID, accountID, removeUsers, role, String.Empty, delegateID, false, out activityID);
          }

          using (PooledCommand command = poolUpdateUsers.GetCommand())
          {
            if (recipients.Length > 0)
            {
              CommandUtils.ExecuteNonQuery(command, docID, accountID, DataUtil.GetDBArray(recipients), role);
            }
          }
          if (addActivity)
          {
            // Example: with removeUsers empty, recipients {3, 4} and addActivity false, only
            // UpdateDocUsers runs and activityID returns 0.
            activityID = StandAloneCommands.AddActivity(docID, accountID, delegateID, ActivityTypeEnum.Update, String.Empty, String.Empty, paramsXML);
          }
          context.Commit();
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }



    public static void UpdateNumeratorParentDocIDBookmark(long fieldID, long docID, long parentDocID)
    {
      if (poolUpdateNumeratorParentDocIDBookmark == null)
      {
        PrepareUpdateNumeratorParentDocIDBookmark();
      }
      Hashtable hash = new Hashtable();
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          hash.Add("@DocID", docID);
          hash.Add("@ParentDocID", parentDocID);
          hash.Add("@FieldID", fieldID);
          using (PooledCommand command = poolUpdateNumeratorParentDocIDBookmark.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, hash);
          }
          context.Commit();
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    /// <summary>
    /// Same pattern as the bookmark variant, but without a field ID: one
    /// UpdateNumeratorParentDocIDValue call in its own transaction.
    /// </summary>
    public static void UpdateNumeratorParentDocIDValue(long docID, long parentDocID)
    {
      if (poolUpdateNumeratorParentDocIDValue == null)
      {
        PrepareUpdateNumeratorParentDocIDValue();
      }
      Hashtable hash = new Hashtable();
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          hash.Add("@DocID", docID);
          hash.Add("@ParentDocID", parentDocID);
          using (PooledCommand command = poolUpdateNumeratorParentDocIDValue.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, hash);
          }
          context.Commit();
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    /// <summary>
    /// Writes new values for a batch of custom fields on one document in a single transaction.
    /// Fields listed in newFields are attached first, and one Update activity is optionally
    /// recorded at the end. Sentinels in each struct are written as database NULL: long.MinValue,
    /// float.MinValue or NaN, and the null date. A failure on any field rolls back the whole batch.
    /// </summary>
    public static void SetCustomFieldValues(
      CustomFieldStruct[] customFields,
      long[] newFields,
      long docID,
      string paramXML,
      long delegateID,
      long accountID, 
      out long activityID, 
      bool addActivity = true)
    {
      if (poolUpdateCustomField == null)
      {
        PreparePoolUpdateCustomField();
      }
      Hashtable hash = new Hashtable();

      ensureAddCustomFieldPool();
      // The template is resolved from the document's cached CustomTemplateID before the
      // transaction starts. The result of TemplateFieldByID is used directly, so each FieldID in
      // customFields must belong to that template.
      Template docTemplate = TemplateCache.GetTemplate(DocCache.GetDoc(docID).CustomTemplateID);
      activityID = 0;
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          for (int i = 0; i < customFields.Length; i++)
          {
            TemplateField templField = docTemplate.TemplateFieldByID(customFields[i].FieldID);
            // Fields used as StressfreeClient or Shared are stored once per document under
            // principal 0; all other usages are stored per account. For example, with accountID 55
            // a private field is written under 55 and a Shared field under 0.
            long principalID = templField.Usage == FieldUsageEnum.StressfreeClient || templField.Usage == FieldUsageEnum.Shared ? 0 : accountID;

            // Only fields named in newFields get an AddCustomFieldToDoc call; the others go
            // straight to the update.
            if (UtilitiesFormat.ArrayContains(newFields, templField.FieldID))
            {
              using (PooledCommand command = poolAddCustomField.GetCommand())
              {
                CommandUtils.ExecuteNonQuery(command, docID, principalID, templField.FieldID);
              }
            }

            Field field = FieldCache.GetField(customFields[i].FieldID);
            FieldDataTypeEnum fieldDataType = field.DataType;
            // The same Hashtable is reused across iterations, so it is cleared before each field's
            // values are added.
            hash.Clear();
            switch (fieldDataType)
            {
              case FieldDataTypeEnum.Text:
              case FieldDataTypeEnum.ParentLinkedField:
                // @ExtraValue falls back to the string value when no extra value is given. For
                // example, StringValue "ABC" with an empty ExtraValue sends "ABC" for both.
                if (String.IsNullOrEmpty(customFields[i].ExtraValue))
                {
                  hash.Add("@ExtraValue", customFields[i].StringValue);
                }
                else
                {
                  hash.Add("@ExtraValue", customFields[i].ExtraValue);
                }
                hash.Add("@StringValue", customFields[i].StringValue);
                hash.Add("@UpdateMask", (int)FieldDataTypeEnum.Text);
                break;
              case FieldDataTypeEnum.UserName:
              case FieldDataTypeEnum.MultiLookup:
                // User names and multi-lookups carry no extra value, so @ExtraValue is sent as an
                // explicit NULL.
                hash.Add("@ExtraValue", DBNull.Value);
                hash.Add("@StringValue", customFields[i].StringValue);
                hash.Add("@UpdateMask", (int)FieldDataTypeEnum.Text);
                break;
              case FieldDataTypeEnum.Bool:
              case FieldDataTypeEnum.Lookup:
                // long.MinValue means "no value" and is written as NULL.
                if(customFields[i].IntValue != long.MinValue)
                  hash.Add("@IntValue", customFields[i].IntValue);
                else
                  hash.Add("@IntValue", DBNull.Value);
                hash.Add("@UpdateMask", (int)FieldDataTypeEnum.Bool);
                break;
              case FieldDataTypeEnum.Numeric:
                // Both float.MinValue and NaN are written as NULL.
                if(customFields[i].FloatValue != float.MinValue && !double.IsNaN(customFields[i].FloatValue))
                  hash.Add("@FloatValue", customFields[i].FloatValue);
                else
                  hash.Add("@FloatValue", DBNull.Value);

								hash.Add("@UpdateMask", (int)FieldDataTypeEnum.Numeric);
                break;
              case FieldDataTypeEnum.DateTime:
                // The null-date sentinel, as judged by Entity.IsNullDate, is written as NULL
                // instead of a real date.
                if (Entity.IsNullDate(customFields[i].DateValue))
                  hash.Add("@DateValue", DBNull.Value);
                else
                  hash.Add("@DateValue", customFields[i].DateValue);

                hash.Add("@UpdateMask", (int)FieldDataTypeEnum.DateTime);
                break;
            }
            // A data type not handled in the switch leaves the table empty, so that field is
            // skipped. If it is listed in newFields, it has still been attached above.
            if (hash.Count > 0)
            {
              hash.Add("@DocID", docID);
              hash.Add("@FieldID", customFields[i].FieldID);
              hash.Add("@PrincipalID", principalID);
              // IsManualCalc is sent as 1 or 0. PropertiesJSON is passed through as given.
              hash.Add("@IsManualCalc", customFields[i].IsManualCalc ? 1 : 0);
              hash.Add("@PropertiesJSON", customFields[i].PropertiesJSON);

              using (PooledCommand command = poolUpdateCustomField.GetCommand())
              {
                CommandUtils.ExecuteNonQuery(command, hash);
              }
            }
          }

          // The non-short-circuit & gives the same result as && for two bools. An empty batch
          // records no activity.
          if (customFields.Length > 0 & addActivity)
          {
            activityID = StandAloneCommands.AddActivity(docID, accountID, delegateID, ActivityTypeEnum.Update, String.Empty, String.Empty, paramXML);
          }
          context.Commit();
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    /// <summary>
    /// Lists the document IDs in a folder through DocumentsInFolder. This command is not pooled: a
    /// new one is built and disposed on every call.
    /// </summary>
    public static EntityIDDataSet DocumentsInFolder(long userID, long accountID, long folderID, bool showModifyOnly, StatusEnum status, RoleFlags role)
    {
      using (SqlCommand command = CustomSqlCommand())
      {
        command.CommandText = "dbo.[DocumentsInFolder]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt, 8)).Value = accountID;
        command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8)).Value = accountID;
        command.Parameters.Add(new SqlParameter("@folderID", SqlDbType.BigInt, 8)).Value = folderID;
        command.Parameters.Add(new SqlParameter("@showModifyOnly", SqlDbType.Bit, 1)).Value = showModifyOnly ? 1 : 0;
        command.Parameters.Add(new SqlParameter("@roleMask", SqlDbType.Int, 4)).Value = RoleFlags.All;
        command.Parameters.Add(new SqlParameter("@statusMask", SqlDbType.Int, 4)).Value = status;
        EntityIDDataSet dataset = new EntityIDDataSet();
        CommandUtils.ExecuteQuery(command, dataset.Tables[0], userID, accountID, folderID, showModifyOnly, role, status);
        return dataset;
      }
    }

    /// <summary>
    /// Deletes a draft document through DeleteDraftDocument, passing the document and the account.
    /// No transaction is opened here.
    /// </summary>
    public static void DeleteDraftDocByCreator(long docID, long accountID)
    {
      if (poolDeleteDraftDocument == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[DeleteDraftDocument]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
        poolDeleteDraftDocument = new CommandPool("DeleteDraftDocument", command);
      }

      using (PooledCommand command = poolDeleteDraftDocument.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, docID, accountID);
      }
    }
    
    public static EntityIDDataSet DocumentsInFolderMultiStatus(long userID, long accountID, long folderID, bool showModifyOnly, StatusEnum[] statuses, RoleFlags role)
    {

      object statusArr = DataUtil.GetDBArray(statuses);

      using (SqlCommand command = CustomSqlCommand())
      {
        command.CommandText = "dbo.[DocumentsInFolderMultiStatus]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt, 8)).Value = accountID;
        command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8)).Value = accountID;
        command.Parameters.Add(new SqlParameter("@folderID", SqlDbType.BigInt, 8)).Value = folderID;
        command.Parameters.Add(new SqlParameter("@showModifyOnly", SqlDbType.Bit, 1)).Value = showModifyOnly ? 1 : 0;
        command.Parameters.Add(new SqlParameter("@roleMask", SqlDbType.Int, 4)).Value = RoleFlags.All;
        command.Parameters.Add(new SqlParameter("@status", SqlDbType.VarChar, 35)).Value = statusArr;
        EntityIDDataSet dataset = new EntityIDDataSet();
        CommandUtils.ExecuteQuery(command, dataset.Tables[0], userID, accountID, folderID, showModifyOnly, role, statusArr);
        return dataset;
      }
    }

    /// <summary>
    /// Returns the IDs of a document's parents from GetParentsByDocument in the IDS table of a new
    /// EntityIDDataSet.
    /// </summary>
    public static EntityIDDataSet GetParentsByDocument(long docID)
    {
      if (poolGetParentsDoc == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[GetParentsByDocument]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        poolGetParentsDoc = new CommandPool("GetParentsByDocument", command);
      }
      using (PooledCommand command = poolGetParentsDoc.GetCommand())
      {
        EntityIDDataSet dataset = new EntityIDDataSet();
        CommandUtils.ExecuteQuery(command, dataset.IDS, docID);
        return (dataset);
      }
    }

    /// <summary>
    /// Narrows docIDs to the documents the account may view. The ArrayList is copied into a long[]
    /// first, so its elements must be boxed longs; boxed ints, for example, make ArrayList.CopyTo
    /// throw InvalidCastException.
    /// </summary>
    public static EntityIDDataSet GetDocsCanView(long accountID, ArrayList docIDs)
    {
      long[] IDs = new long[docIDs.Count];
      docIDs.CopyTo(IDs);

      if (poolDocAccessRight == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[GetDocsCanView]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@docsIDString", SqlDbType.NVarChar, 1073741823));
        poolDocAccessRight = new CommandPool("GetDocsCanView", command);
      }
      using (PooledCommand command = poolDocAccessRight.GetCommand())
      {
        EntityIDDataSet dataset = new EntityIDDataSet();
        CommandUtils.ExecuteQuery(command, dataset.IDS, accountID, DataUtil.GetDBArray(IDs));
        return (dataset);
      }
    }

    /// <summary>
    /// Returns the IDs that GetSubDocuments reports for a document, in a new EntityIDDataSet.
    /// </summary>
    public static EntityIDDataSet GetSubDocs(long docID)
    {
      if (poolGetSubDocs == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[GetSubDocuments]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        poolGetSubDocs = new CommandPool("GetSubDocuments", command);
      }
      using (PooledCommand command = poolGetSubDocs.GetCommand())
      {
        EntityIDDataSet dataset = new EntityIDDataSet();
        CommandUtils.ExecuteQuery(command, dataset.IDS, docID);
        return (dataset);
      }
    }

    public static void AddDocUsers(long docID, long accountID, long[] toRecipients, DocRightsEnum role, 
      StatusEnum status, long folderID, string paramsXML, long delegateID, bool addActivity, out long activityID, bool forceStatusUpdate = false)
    {
      if (poolAddDocUsers == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[AddDocUsers]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@modifiedBy", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@userString", SqlDbType.NVarChar, 1073741823));
        command.Parameters.Add(new SqlParameter("@userAccessRight", SqlDbType.Int, 4));
        command.Parameters.Add(new SqlParameter("@status", SqlDbType.Int, 4));
        command.Parameters.Add(new SqlParameter("@folderID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@ForceUpdateStatus", SqlDbType.Bit, 1));
        poolAddDocUsers = new CommandPool("AddDocUsers", command);
      }
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolAddDocUsers.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, docID, accountID, DataUtil.GetDBArray(toRecipients), role, status, folderID, forceStatusUpdate);
            if (addActivity)
            {
              activityID = StandAloneCommands.AddActivity(docID, accountID, delegateID, ActivityTypeEnum.Update, String.Empty, String.Empty, paramsXML);
            }
            else
            {
              activityID = 0;
            }
            // Commit runs after both the user insert and the optional activity, so the two are
            // committed together or rolled back together.
            context.Commit();
          }
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }
    /// <summary>
    /// Removes users from a document for one role through RemoveDocUsers, optionally recording an
    /// Update activity, in one transaction. UpdateUsers calls this with addActivity false.
    /// </summary>
    public static void RemoveDocUsers(long docID, long accountID, long[] users, DocRightsEnum role, string paramsXML, long delegateID, bool addActivity, out long activityID)
    {
      if (poolRemoveDocUsers == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[RemoveDocUsers]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@modifiedBy", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@userString", SqlDbType.NVarChar, 1073741823));
        command.Parameters.Add(new SqlParameter("@userAccessRight", SqlDbType.Int, 4));
        poolRemoveDocUsers = new CommandPool("RemoveDocUsers", command);
      }
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolRemoveDocUsers.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, docID, accountID, DataUtil.GetDBArray(users), role);
            if (addActivity)
            {
              activityID = StandAloneCommands.AddActivity(docID, accountID, delegateID, ActivityTypeEnum.Update, String.Empty, String.Empty, paramsXML);
            }
            else
            {
              activityID = 0;
            }
            context.Commit();
          }
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    /// <summary>
    /// Stores document-level properties, which SettingsCollection.ToXml serializes into one string
    /// parameter.
    /// </summary>
    public static void SetProperties(long docID, SettingsCollection properties)
    {
      if (poolSetProperties == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[DocSetProperties]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@properties", SqlDbType.NVarChar, 1073741823));
        poolSetProperties = new CommandPool("DocSetProperties", command);
      }
      using (PooledCommand command = poolSetProperties.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, docID, properties.ToXml());
      }
    }
    /// <summary>
    /// Per-user variant of SetProperties: the XML is stored for the document and userID through
    /// DocSetUserProperties.
    /// </summary>
    public static void SetUserProperties(long docID, SettingsCollection properties,long userID)
    {
      if (poolSetUserProperties == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[DocSetUserProperties]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@principalID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@properties", SqlDbType.NVarChar, 1073741823));
        poolSetUserProperties = new CommandPool("DocSetUserProperties", command);
      }
      using (PooledCommand command = poolSetUserProperties.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, docID, userID, properties.ToXml());
      }
    }
    /// <summary>
    /// The Obsolete attribute has its error flag set, so any direct call to this method fails to
    /// compile.
    /// </summary>
    [Obsolete("DocSetDirty method is depricated.", true)]
    public static void DocSetDirty(long docID, long userID)
    {
      if (poolDocSetDirty == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[DocumentSetDirty]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt, 8));
        poolDocSetDirty = new CommandPool("DocumentSetDirty", command);
      }
      using (PooledCommand command = poolDocSetDirty.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, docID, userID);
      }
    }

    /// <summary>
    /// Links childID under parentID through AddToParent in its own transaction; copyFromParent is
    /// sent as a bit. SQL error number 50001 from the procedure is turned into a LogicException
    /// carrying the circular-reference error code. Every other SQL error is rethrown unchanged.
    /// </summary>
    public static void AddToParent(long accountID, long delegateID, long parentID, long childID, bool copyFromParent)
    {
      if (poolAddToParent == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[AddToParent]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@parentID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@childID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@copyFromParent", SqlDbType.Bit, 1));
        poolAddToParent = new CommandPool("AddToParent", command);
      }
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolAddToParent.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, accountID, parentID, childID, copyFromParent ? 1 : 0);
            context.Commit();
          }
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          // The rollback happens before the translation, so the failed link is undone on both
          // paths.
          if (e.Number == 50001)
          {
            throw new SelraNia.Common.Logging.LogicException(Errors.ErrorCircularDocReference, ServerErrorCodes.CircularDocReference);
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }
    /// <summary>
    /// Overload that publishes with an empty exclusion list.
    /// </summary>
    public static EntityIDDataSet PublishDoc(long docID, long accountID, long delegateID, StatusEnum itemStatus, StatusEnum userStatus)
    {
      return PublishDoc(docID, accountID, delegateID, itemStatus, userStatus, new List<long>());
    }
    
    /// <summary>
    /// Publishes a document with the given item and user statuses. It returns the IDs the procedure
    /// reports, in table 0 of a new EntityIDDataSet. The excludeList IDs are packed into one
    /// string; a null list sends null.
    /// </summary>
    public static EntityIDDataSet PublishDoc(long docID, long accountID, long delegateID, StatusEnum itemStatus, StatusEnum userStatus,List<long> excludeList)
    {
      if (poolPublishDoc == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[PublishDoc]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@itemStatus", SqlDbType.Int));
        command.Parameters.Add(new SqlParameter("@userStatus", SqlDbType.Int));
        command.Parameters.Add(new SqlParameter("@excludeList", SqlDbType.NText));

        poolPublishDoc = new CommandPool("PublishDoc", command);
      }
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolPublishDoc.GetCommand())
          {
            EntityIDDataSet dataset = new EntityIDDataSet();
            CommandUtils.ExecuteQuery(command, dataset.Tables[0], docID, itemStatus, userStatus, excludeList==null?null:DataUtil.GetDBArray(excludeList.ToArray()));
            context.Commit();
            // Returning from inside the using happens after Commit, and the finally block still
            // closes the context.
            return dataset;
          }
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }
    
    public static void UpdateParentStatus(long docID)
    {
      if (poolParentUpdateStatus == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[ParentUpdateStatus]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@ParentID", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@RestoreFromArchive", SqlDbType.Bit));
        poolParentUpdateStatus = new CommandPool("ParentUpdateStatus", command);
      }
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolParentUpdateStatus.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, docID, true);
            context.Commit();
          }
        }
        catch (SqlException e)
        {
          Log.ServerLog.Error("Failed UpdateParentStatus for doc " + docID, e);
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw e;
        }
        finally
        {
          context.Close();
        }
      }
    }

    /// <summary>
    /// Unlinks childID from parentID through RemoveFromParent in its own transaction.
    /// </summary>
    public static void RemoveFromParent(long accountID, long delegateID, long parentID, long childID)
    {
      if (poolRemoveFromParent == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[RemoveFromParent]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@parentID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@childID", SqlDbType.BigInt, 8));
        poolRemoveFromParent = new CommandPool("RemoveFromParent", command);
      }
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolRemoveFromParent.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, parentID, childID);
            context.Commit();
          }
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    /// <summary>
    /// Moves several documents to targetFolderID on behalf of userID. The IDs travel packed into
    /// one string in a VarChar parameter declared with size 8000. No transaction is opened here.
    /// </summary>
    public static void MoveToFolder(long[] docIDs, long targetFolderID, long userID)
    {
      if (poolMoveToFolder == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[MoveToFolder]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docIDs", SqlDbType.VarChar, 8000));
        command.Parameters.Add(new SqlParameter("@targetFolderID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt, 8));
        poolMoveToFolder = new CommandPool("MoveToFolder", command);
      }

      using (PooledCommand command = poolMoveToFolder.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, DataUtil.GetDBArray(docIDs), targetFolderID, userID);
      }
    }

    /// <summary>
    /// Sets or clears the dirty flag on several documents. The user and account come from
    /// CommonSessionInfo.GetThreadSession rather than from parameters, and the session is
    /// dereferenced, so one must be bound to the calling thread.
    /// </summary>
    public static void SetAccountDirtyState(long[] docIDs, bool dirty)
    {
      if (poolSetAccountDirtyState == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[DocToggleDirtyState]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@docIDs", SqlDbType.Text));
        command.Parameters.Add(new SqlParameter("@dirtyState", SqlDbType.Bit));
        poolSetAccountDirtyState = new CommandPool("DocToggleDirtyState", command);
      }

      using (PooledCommand command = poolSetAccountDirtyState.GetCommand())
      {
        CommonSessionInfo info = CommonSessionInfo.GetThreadSession();
        CommandUtils.ExecuteNonQuery(command, info.UserID, info.AccountID, DataUtil.GetDBArray(docIDs), dirty);
      }
    }

    /// <summary>
    /// Asks the archive database whether the account has an implicit right on the document. It
    /// returns 0 without a query when archiving is off or ArchiveDatabaseName is blank. Otherwise
    /// the name is prefixed to the procedure: "Arch" gives "Arch.dbo.[HasImplicitRight]".
    /// </summary>
    public static int HasImplicitRightArchive(long docID, long accountID)
    {
      bool archiveEnabled = Modal.GetServerSettings("ArchiveEnabled", false);
      if (archiveEnabled)
      {
        string archiveDatabaseName = Modal.GetServerSettings("ArchiveDatabaseName", "");
        if (!string.IsNullOrWhiteSpace(archiveDatabaseName))
        {
          archiveDatabaseName += ".";

          // The database name is fixed into the command text when the pool is first built. Later
          // calls reuse that text even if the setting changes.
          if (poolHasImplicitRightArchive == null)
          {
            SqlCommand command = CustomSqlCommand();
            command.CommandText = archiveDatabaseName + "dbo.[HasImplicitRight]";
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
            command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
            command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
            poolHasImplicitRightArchive = new CommandPool("HasImplicitRight", command);
          }

          using (PooledCommand command = poolHasImplicitRightArchive.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, docID, accountID);
            // The answer is the procedure's integer return value, not a result set.
            return (int)command.Parameters["@RETURN_VALUE"].Value;
          }

        }
      }

      return 0;
    }

    /// <summary>
    /// Same check against the main database. HasImplicitRight's return value is handed back
    /// unchanged.
    /// </summary>
    public static int HasImplicitRight(long docID, long accountID)
    {
      if (poolHasImplicitRight == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[HasImplicitRight]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
        poolHasImplicitRight = new CommandPool("HasImplicitRight", command);
      }

      using (PooledCommand command = poolHasImplicitRight.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, docID, accountID);
        return (int)command.Parameters["@RETURN_VALUE"].Value;

      }
    }
    /// <summary>
    /// Records that the session's user first accessed these documents as a delegate. The user and
    /// account are read from the thread session, and the document IDs are packed into one text
    /// parameter.
    /// </summary>
    public static void DocsFirstAccessedByDelegate(long[] docIDs)
    {
      if (poolFirstReadAsDelegate == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[DocFirstAccessByDelegate]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docIDs", SqlDbType.Text));
        command.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
        poolFirstReadAsDelegate = new CommandPool("DocFirstAccessByDelegate", command);
      }

      using (PooledCommand command = poolFirstReadAsDelegate.GetCommand())
      {
        CommonSessionInfo info = CommonSessionInfo.GetThreadSession();
        CommandUtils.ExecuteNonQuery(command, DataUtil.GetDBArray(docIDs), info.UserID, info.AccountID);
      }
    }

    /// <summary>
    /// Sends the client's known document IDs and their timestamps through DocumentsSendReceive, and
    /// returns the IDs the procedure reports. The rows are split into two parallel arrays, each
    /// packed into a string. When ds is null, both arrays stay null.
    /// </summary>
    public static EntityIDDataSet DocumentsSendReceive(long accountID, long userID, EntityIDDataSet ds)
    {
      if (poolDocumentsSendReceive == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[DocumentsSendReceive]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@AccountID", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@UserID", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@EntityIDs", SqlDbType.Text));
        command.Parameters.Add(new SqlParameter("@TimeStamps", SqlDbType.Text));

        poolDocumentsSendReceive = new CommandPool("DocumentsSendReceive", command);
      }
      using (PooledCommand command = poolDocumentsSendReceive.GetCommand())
      {
        EntityIDDataSet dataset = new EntityIDDataSet();
        long[] IDs = null;
        int[] timestamps = null;
        if (ds != null)
        {
          IDs = new long[ds.IDS.Rows.Count];
          timestamps = new int[ds.IDS.Rows.Count];
          // IDs[i] and timestamps[i] come from the same row, so the two lists pair up by position.
          // Rows (10, 3) and (11, 7) give IDs {10, 11} and timestamps {3, 7}.
          for (int i = 0; i < ds.IDS.Rows.Count; i++)
          {
            IDs[i] = ds.IDS[i].EntityID;
            timestamps[i] = ds.IDS[i].TStamp;
          }
        }


        CommandUtils.ExecuteQuery(command, dataset.Tables[0],
          accountID, userID,
          DataUtil.GetDBArray(IDs), DataUtil.GetDBArray(timestamps));
        return dataset;
      }
    }
    /// <summary>
    /// Lists sub-documents of docID created by accountID. The command is built and disposed on each
    /// call rather than pooled.
    /// </summary>
    public static EntityIDDataSet GetSubDocCreatedByMe(long docID, long accountID)
    {
      using (SqlCommand command = CustomSqlCommand())
      {
        command.CommandText = "dbo.[GetSubDocCreatedByMe]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@parentID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
        EntityIDDataSet dataset = new EntityIDDataSet();
        CommandUtils.ExecuteQuery(command, dataset.Tables[0], docID, accountID);
        return dataset;
      }
    }

    /// <summary>
    /// Marks the document as unread for every principal except PrincipalID. For example, DocID 5
    /// with PrincipalID 9 sets IsRead = 0 on each row of document 5 whose principal is not 9.
    /// </summary>
    public static void SetIsReadItem(long PrincipalID, long DocID)
    {
            if (poolSetIsRead == null)
      {

        SqlCommand command;
        command = CustomSqlCommand();
        command.CommandType = CommandType.Text;

        // The pooled command starts with no text. The text is set on each borrow because the two
        // IDs are part of the statement.
        poolSetIsRead = new CommandPool("SetIsRead", command);
      }

      using (PooledCommand command = poolSetIsRead.GetCommand())
      {
        command.Command.CommandText = "update ABDocPrincipals set IsRead = 0 where DocID  = " + DocID + " and PrincipalID <>  " + PrincipalID;
        CommandUtils.ExecuteNonQuery(command);
      }
    }

    /// <summary>
    /// Starts an item for an account through the StartItem procedure. No transaction is opened
    /// here.
    /// </summary>
    public static void StartItem(long accountID, long itemID)
    {
      if (poolStartItem == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[StartItem]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@itemID", SqlDbType.BigInt, 8));
        poolStartItem = new CommandPool("StartItem", command);
      }

      using (PooledCommand command = poolStartItem.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, accountID, itemID);
      }
    }

    /// <summary>
    /// Sets the scheduled time for whatever UpdateScheduleDate matches by CalendarReference.
    /// DateTime.MinValue is sent as NULL.
    /// </summary>
    public static void UpdateScheduleDate(string CalendarReference, DateTime ScheduledTo)
    {
      if (poolUpdateScheduleDate == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[UpdateScheduleDate]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@CalendarReference", SqlDbType.NVarChar, -1));
        command.Parameters.Add(new SqlParameter("@ScheduledTo", SqlDbType.DateTime));
        poolUpdateScheduleDate = new CommandPool("UpdateScheduleDate", command);
      }

      using (PooledCommand command = poolUpdateScheduleDate.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, CalendarReference, ScheduledTo==DateTime.MinValue? DBNull.Value : (object)ScheduledTo);
      }
    }
    /// <summary>
    /// Updates one document's details timestamp through UpdateDetailsTimestamp, with no transaction
    /// of its own.
    /// </summary>
    public static void UpdateDetailsTimestamp(long docID)
    {
      if (poolUpdateDetailsTimestamp == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[UpdateDetailsTimestamp]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@DocID", SqlDbType.BigInt, 8));
        poolUpdateDetailsTimestamp = new CommandPool("UpdateDetailsTimestamp", command);
      }

      using (PooledCommand command = poolUpdateDetailsTimestamp.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, docID);
      }
    }

    public static void UpdateDocsTStamp(string docID)
    {
      if (poolUpdateDocsTStamp == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[UpdateDocsTStamp]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docIDs", SqlDbType.NVarChar));
        poolUpdateDocsTStamp = new CommandPool("UpdateDocsTStamp", command);
      }

      using (PooledCommand command = poolUpdateDocsTStamp.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, docID);
      }
    }
    
    /// <summary>
    /// Returns the principals and their access rights for a document, limited to rows with FolderID
    /// 101. A docID of zero or less returns an empty dataset without a query.
    /// </summary>
    public static AccessRightsDataSet GetPrincipalsItemInArchive(long docID)
    {
      AccessRightsDataSet dataset = new AccessRightsDataSet();

      if (docID > 0)
      {
        if (poolGetPrincipalsItemInArchive == null)
        {
          SqlCommand command = CustomSqlCommand(string.Format("Select P.PrincipalID as EntityID, R.AccessRight from ABDocPrincipals P INNER JOIN V_ABDocRights R ON P.PrincipalID = R.PrincipalID AND P.DocID = R.DocID WHERE P.DocID = {0} and P.FolderID = 101", docID));
          poolGetPrincipalsItemInArchive = new CommandPool("GetPrincipalsItemInArchive", command);
        }

        using (PooledCommand command = poolGetPrincipalsItemInArchive.GetCommand())
        {
          // The document ID is part of the statement, so the text given when the pool was created
          // is replaced on every call before execution.
          command.Command.CommandText = string.Format("Select P.PrincipalID as EntityID, R.AccessRight from ABDocPrincipals P INNER JOIN V_ABDocRights R ON P.PrincipalID = R.PrincipalID AND P.DocID = R.DocID WHERE P.DocID = {0} and P.FolderID = 101", docID);
          CommandUtils.ExecuteQuery(command, dataset.Rights);
        }
      }

      return dataset;
    }

    /// <summary>
    /// Resolves document references to IDs. A null or empty array returns an empty dataset without
    /// a query. Otherwise all references go as one packed string to the DocIDsByReferences command
    /// supplied by CommandHelper.
    /// </summary>
    public static EntityIDDataSet DocIDsByReferences(string[] references)
    { 
      EntityIDDataSet dataset = new EntityIDDataSet();
      if (references == null || references.Length == 0)
      {
        return dataset;
      }
      if (poolDocIDsByReferences == null)
      {
        SqlCommand command = CommandHelper.GetCommand("DocIDsByReferences");
        poolDocIDsByReferences = new CommandPool("DocIDsByReferences", command);
      }


      using (PooledCommand command = poolDocIDsByReferences.GetCommand())
      {
        object dbRefences = DataUtil.GetDBArray(references);
        CommandUtils.ExecuteQuery(command, dataset.IDS, dbRefences);
      }

      return dataset;
    }

    public static CommandPool GetPoolUpdateDoc()
    {
      SqlCommand command = CustomSqlCommand();
      command.CommandText = "dbo.[DocUpdate]";
      command.CommandType = CommandType.StoredProcedure;
      command.Parameters.Add(new SqlParameter("@DocID", SqlDbType.BigInt));
      command.Parameters.Add(new SqlParameter("@Subject", SqlDbType.NVarChar, 255));
      command.Parameters.Add(new SqlParameter("@DescriptionText", SqlDbType.NVarChar, -1));
      command.Parameters.Add(new SqlParameter("@DescriptionHtml", SqlDbType.NVarChar, -1));
      command.Parameters.Add(new SqlParameter("@Reference", SqlDbType.NVarChar, 100));
      command.Parameters.Add(new SqlParameter("@Flags", SqlDbType.Int));
      command.Parameters.Add(new SqlParameter("@MailOptionKey", SqlDbType.Int));
      command.Parameters.Add(new SqlParameter("@DelegatePrivacy", SqlDbType.Int));
      command.Parameters.Add(new SqlParameter("@FromUser", SqlDbType.BigInt));
      command.Parameters.Add(new SqlParameter("@Priority", SqlDbType.Int));
      command.Parameters.Add(new SqlParameter("@StartDate", SqlDbType.DateTime));
      command.Parameters.Add(new SqlParameter("@Properties", SqlDbType.NText));
      command.Parameters.Add(new SqlParameter("@HideFromAncestors", SqlDbType.Bit));
      command.Parameters.Add(new SqlParameter("@HideFromParentRecipient", SqlDbType.Bit));
      command.Parameters.Add(new SqlParameter("@ModifiedBy", SqlDbType.BigInt));
      command.Parameters.Add(new SqlParameter("@ModifiedOn", SqlDbType.DateTime));
      command.Parameters.Add(new SqlParameter("@Reminder", SqlDbType.DateTime));
      command.Parameters.Add(new SqlParameter("@UpdateMask", SqlDbType.Int));
      return new CommandPool("DocUpdate", command);
    }

    public static Dictionary<long, int> GetProcesItems(long docID, bool drillUp)
    {
      Dictionary<long, int> dic = new Dictionary<long, int>();
      if (poolGetProcessItems == null)
      {
        SqlCommand command = CommandHelper.GetCommand("GetProcessItems");
        poolGetProcessItems = new CommandPool("GetProcessItems", command);
      }
      using (PooledCommand command = poolGetProcessItems.GetCommand())
      {
        command.Parameters["@ItemID"].Value = docID;
        command.Parameters["@DrillUp"].Value = drillUp;
        SqlCommand dbCommand = command.Command;
        using (ConnectionContext context = ConnectionContext.Current)
        {
          // The pooled command is bound to the context's connection and transaction. The
          // connection is opened only if it was closed, and finally closes it only in that case,
          // so a connection already opened by the caller stays open.
          context.BindCommand(dbCommand);
          dbCommand.Transaction = context.Transaction;
          bool closeConnection = dbCommand.Connection.State != ConnectionState.Open;
          if (closeConnection)
            dbCommand.Connection.Open();
          try
          {
            using (SqlDataReader dataReader = dbCommand.ExecuteReader())
            {
              while (dataReader.Read())
              {
                // Indexer assignment means a repeated item ID keeps the last value read instead of
                // throwing.
                dic[dataReader.GetInt64(0)] = dataReader.GetInt32(1);
              }
              dataReader.Close();
              return dic;
            }
          }
          finally
          {
            if (closeConnection)
              dbCommand.Connection.Close();
          }
        }
      }
    }

    /// <summary>
    /// Marks documents as deleted for one principal with a deletion date. The null-date sentinel is
    /// sent as NULL.
    /// </summary>
    public static void SetDocDeletedState(long accountID, long[] docIDs, DateTime deletionDate)
    {
      if (poolDocSetDeletedState == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[DocumentSetDeletedState]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@principalID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@docIDs", SqlDbType.Text));
        command.Parameters.Add(new SqlParameter("@deletionDate", SqlDbType.DateTime));
        poolDocSetDeletedState = new CommandPool("DocumentSetDeletedState", command);
      }

      using (PooledCommand command = poolDocSetDeletedState.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, accountID, DataUtil.GetDBArray(docIDs), !Entity.IsNullDate(deletionDate) ? (object)deletionDate : DBNull.Value);
      }
    }
    
    /// <summary>
    /// Loads brief info for many items in one call from two result sets: first one row per item,
    /// then one row per item and principal access right. Items are keyed by ID, so a repeated ID
    /// keeps its last row.
    /// </summary>
    public static ICollection<ItemBriefInfo> GetItemsBreifInfo(long[] itemIDs)
    {
      Dictionary<long, ItemBriefInfo> dataset = new Dictionary<long, ItemBriefInfo>(itemIDs.Length);

      if (poolGetItemsBreifInfo == null)
      {
        SqlCommand command = CommandHelper.GetCommand("GetItemsBriefInfo");
        poolGetItemsBreifInfo = new CommandPool("GetItemsBriefInfo", command);
      }
      using (PooledCommand command = poolGetItemsBreifInfo.GetCommand())
      {
        command.Parameters["@ItemIDs"].Value = DataUtil.GetDBArray(itemIDs);
        SqlCommand dbCommand = command.Command;
        using (ConnectionContext context = ConnectionContext.Current)
        {
          context.BindCommand(dbCommand);
          dbCommand.Transaction = context.Transaction;
          // The connection is opened only if the context left it closed, and finally closes it
          // only in that case.
          bool closeConnection = dbCommand.Connection.State != ConnectionState.Open;
          if (closeConnection)
            dbCommand.Connection.Open();
          try
          {
            using (SqlDataReader dataReader = dbCommand.ExecuteReader())
            {
              while (dataReader.Read())
              {
                long itemID = dataReader.GetInt64(0);
                ItemBriefInfo info = new ItemBriefInfo(itemID);
                info.ItemType = (DocTypeEnum)dataReader.GetInt32(1);
                info.Timestamp = dataReader.GetInt32(2);
                // Nullable columns map to fallbacks: the details timestamp to 0, the due dates to
                // Entity.NULL_DATE, and the descriptions and type name to null.
                info.DetailsTimestamp = dataReader.IsDBNull(3) ? 0 : dataReader.GetInt32(3);
                info.CreatedOn = dataReader.GetDateTime(4);
                info.OriginatorID = dataReader.GetInt64(5);
                info.Subject = dataReader.GetString(6);
                info.DescriptionText = dataReader.GetValue(7) as string;
                info.DescriptionHtml = dataReader.GetValue(8) as string;
                info.Reference = dataReader.GetString(9);
                info.Status = (StatusEnum)dataReader.GetInt32(10);
                info.TypeID = dataReader.GetInt64(11);
                info.TypeName = dataReader.GetValue(12) as string;
                info.DueDate = dataReader.IsDBNull(13) ? Entity.NULL_DATE : dataReader.GetDateTime(13);
                info.OriginalDueDate= dataReader.IsDBNull(14) ? Entity.NULL_DATE : dataReader.GetDateTime(14);
                dataset[itemID] = info;
              }

              // Rows in the second result set must refer to items from the first; otherwise the
              // dataset[itemID] indexer throws KeyNotFoundException.
              dataReader.NextResult();
              while (dataReader.Read())
              {
                long itemID = dataReader.GetInt64(0);
                long principalID = dataReader.GetInt64(1);
                DocRightsEnum accessRight = (DocRightsEnum)dataReader.GetInt32(2);
                string principalName = dataReader.GetString(3);
                dataset[itemID].AddAccessRight(principalID, accessRight);

                // Every right is recorded through AddAccessRight, but only Recipient and Viewer
                // names also go into the name lists.
                switch (accessRight)
                {
                  case DocRightsEnum.Recipient:
                    dataset[itemID].AddRecipient(principalName);
                    break;
                  case DocRightsEnum.Viewer:
                    dataset[itemID].AddViewer(principalName);
                    break;
                }
              }

              dataReader.Close();
              return dataset.Values;
            }
          }
          finally
          {
            if (closeConnection)
              dbCommand.Connection.Close();
          }
        }
      }
    }
    
    /// <summary>
    /// Copies attachments from sourceID to targetID through WEBCopyAttachments in one transaction,
    /// passing the principal and delegate.
    /// </summary>
    public static void CopyAttachments(long principalID, long delegateID, long sourceID,  long targetID)
    {
      if (poolCopyAttachments == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[WEBCopyAttachments]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@PrincipalID", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@DelegateID", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@OldDocID", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@NewDocID", SqlDbType.BigInt));
        poolCopyAttachments = new CommandPool("CopyAttachments", command);
      }

      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolCopyAttachments.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, principalID, delegateID, sourceID, targetID);
          }
          context.Commit();
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    public static long AddAttachment(
      long docID, 
      long accountID, 
      long delegateID, 
      string name, 
      AttachmentTypeEnum attachType, 
      string notes, 
      byte[] data,
      byte[] hash,
      string displayText, 
      bool addActivity,
			string reference,
      out long activityID,
      long fieldId = 0)
    {
      if (poolAddAttachment == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[AddAttachment]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 255));
        command.Parameters.Add(new SqlParameter("@attachType", SqlDbType.Int));
        command.Parameters.Add(new SqlParameter("@notes", SqlDbType.NText));
        command.Parameters.Add(new SqlParameter("@attachedOn", SqlDbType.DateTime));
        command.Parameters.Add(new SqlParameter("@attachedBy", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@attachedByDelegate", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@data", SqlDbType.Image));
        command.Parameters.Add(new SqlParameter("@hash", SqlDbType.Binary, 32));
        command.Parameters.Add(new SqlParameter("@displayText", SqlDbType.NVarChar, 128));
				command.Parameters.Add(new SqlParameter("@reference", SqlDbType.NVarChar, 50));
        command.Parameters.Add(new SqlParameter("@attachID", SqlDbType.BigInt, 8, ParameterDirection.Output, false, 0, 0, String.Empty, DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@fieldId", SqlDbType.BigInt));
        poolAddAttachment = new CommandPool("AddAttachment", command);
      }

      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          long attachmentID = 0;
          context.Open();
          context.BeginTransaction();

          using (PooledCommand command = poolAddAttachment.GetCommand())
          {
            // attachmentID, still 0, fills the output parameter's position in the argument list;
            // the real ID is read back afterwards.
            CommandUtils.ExecuteNonQuery(command, docID, name, (int)attachType, notes, DateTime.Now, accountID, delegateID, data, hash, displayText,reference, attachmentID, fieldId);
            attachmentID = (long)command.Parameters["@attachID"].Value;
          }

          if (addActivity)
          {
            // The activity text is the display text for URL attachments and the attachment name
            // otherwise.
            string textToAdd = attachType == AttachmentTypeEnum.Url ? displayText : name;
            String paramsXML = addActivity ? Activity.CreateParamsXML(accountID, ActivityTypeEnum.AttachmentAdd, textToAdd, (int)attachType, attachmentID) : String.Empty;

            activityID = StandAloneCommands.AddActivity(docID, accountID, delegateID, ActivityTypeEnum.AttachmentAdd, String.Empty, String.Empty, paramsXML);
          }
          else
          {
            activityID = 0;
          }

          context.Commit();
          return attachmentID;
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    public static long CopyAttachment(
      long attachID,
      long docID,
      long accountID,
      long delegateID,
      string attachNewName,
      AttachmentTypeEnum attachType,
      string attachNotes,
      string displayText,
      bool addActivity)
    {
      if (poolCopyAttachment == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[CopyAttachment]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@attachID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@attachedBy", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@attachedByDelegate", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@attachNewName", SqlDbType.NVarChar, 255));
        command.Parameters.Add(new SqlParameter("@attachNotes", SqlDbType.NText));
        command.Parameters.Add(new SqlParameter("@displayText", SqlDbType.NVarChar, 128));
        command.Parameters.Add(new SqlParameter("@newAttachID", SqlDbType.BigInt, 8, ParameterDirection.Output, false, 0, 0, String.Empty, DataRowVersion.Current, null));
        poolCopyAttachment = new CommandPool("CopyAttachment", command);
      }

      long newAttachID = 0;
      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolCopyAttachment.GetCommand())
          {

            CommandUtils.ExecuteNonQuery(command, attachID, docID, accountID, delegateID, attachNewName, attachNotes, displayText);
            newAttachID = (long)command.Parameters["@newAttachID"].Value;
          }
          long activityID;
          if (addActivity)
          {
            string textToAdd = attachType == AttachmentTypeEnum.Url ? displayText : attachNewName;
            String paramsXML = addActivity ? Activity.CreateParamsXML(accountID, ActivityTypeEnum.AttachmentAdd, textToAdd, (int)attachType, newAttachID) : String.Empty;
            activityID = StandAloneCommands.AddActivity(docID, accountID, delegateID, ActivityTypeEnum.AttachmentAdd, String.Empty, String.Empty, paramsXML);
          }
          else
          {
            activityID = 0;
          }
          context.Commit();
          return newAttachID;
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    /// <summary>
    /// Overload that always records an AttachmentRemove activity.
    /// </summary>
    public static void DeleteAttachment(long docID, long attachID, long accountID, long delegateID, string paramsXML, out long activityID)
    {
      DeleteAttachment(docID, attachID, accountID, delegateID, paramsXML, out activityID, true);
    }

    /// <summary>
    /// Deletes one attachment through DeleteAttachment and optionally records an AttachmentRemove
    /// activity with the caller's paramsXML, in one transaction. activityID is 0 when none is
    /// recorded.
    /// </summary>
    public static void DeleteAttachment(long docID, long attachID, long accountID, long delegateID, string paramsXML, out long activityID, bool addActivity)
    {
      if (poolDeleteAttachment == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[DeleteAttachment]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@attachID", SqlDbType.BigInt, 8));
        poolDeleteAttachment = new CommandPool("DeleteAttachment", command);
      }

      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolDeleteAttachment.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, attachID);
          }

          if (addActivity)
          {
            activityID = StandAloneCommands.AddActivity(docID, accountID, delegateID, ActivityTypeEnum.AttachmentRemove, String.Empty, String.Empty, paramsXML);
          }
          else
          {
            activityID = 0;
          }

          context.Commit();
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    /// <summary>
    /// Inserts one permission row for an attachment; existing rows for that attachment stay in
    /// place, and DeleteOldAttachmentPermission removes them. A null principalID is passed through
    /// as given.
    /// </summary>
    public static void UpdateAttachmentPermission(long attachID, int permissionType, long? principalID)
    {
      if (poolUpdateAttachmentPermission == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "INSERT INTO ABAttachentPermissions (AttachID , PermissionType ,PrincipalID ) VALUES(@AttachID , @PermissionType , @PrincipalID)";
        command.CommandType = CommandType.Text;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@AttachID", SqlDbType.BigInt));
        command.Parameters.Add(new SqlParameter("@PermissionType", SqlDbType.Int));
        command.Parameters.Add(new SqlParameter("@PrincipalID", SqlDbType.BigInt));
        poolUpdateAttachmentPermission = new CommandPool("UpdateAttachmentPermission", command);
      }

      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolUpdateAttachmentPermission.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, attachID, permissionType, principalID);
          }

          context.Commit();
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }

    }

    /// <summary>
    /// Deletes every permission row for one attachment, in its own transaction.
    /// </summary>
    public static void DeleteOldAttachmentPermission(long attachID)
    {
      if (poolDeleteAttachmentPermissions == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "DELETE ABAttachentPermissions WHERE AttachID = @AttachID";
        command.CommandType = CommandType.Text;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@AttachID", SqlDbType.BigInt));
        poolDeleteAttachmentPermissions = new CommandPool("DeleteAttachmentPermissions", command);
      }

      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolDeleteAttachmentPermissions.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, attachID);
          }

          context.Commit();
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }

    }

    /// <summary>
    /// Overwrites an attachment's name, notes, content, hash, display text and type through
    /// UpdateAttachment. It optionally records an AttachmentUpdate activity with the caller's
    /// paramsXML, in the same transaction.
    /// </summary>
    public static void UpdateAttachment(
      long attachID,
      long docID,
      long accountID,
      long delegateID,
      string name,
      string notes,
      byte[] data,
      byte[] hash,
      string displayText,
      int attachType,
      string paramsXML,
      bool addActivity,
      out long activityID)
    {
      if (poolUpdateAttachment == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[UpdateAttachment]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@attachID", SqlDbType.BigInt, 8));
        command.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 255));
        command.Parameters.Add(new SqlParameter("@notes", SqlDbType.NText));
        command.Parameters.Add(new SqlParameter("@data", SqlDbType.Image));
        command.Parameters.Add(new SqlParameter("@hash", SqlDbType.Binary, 32));
        command.Parameters.Add(new SqlParameter("@displayText", SqlDbType.NVarChar, 128));
        command.Parameters.Add(new SqlParameter("@AttachType", SqlDbType.Int));

        poolUpdateAttachment = new CommandPool("UpdateAttachment", command);
      }

      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand command = poolUpdateAttachment.GetCommand())
          {
            CommandUtils.ExecuteNonQuery(command, attachID, name, notes, data, hash, displayText, attachType);
          }
          if (addActivity)
          {
            activityID = StandAloneCommands.AddActivity(docID, accountID, delegateID, ActivityTypeEnum.AttachmentUpdate, String.Empty, String.Empty, paramsXML);
          }
          else
          {
            activityID = 0;
          }

          context.Commit();
        }
        catch (SqlException e)
        {
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }

    /// <summary>
    /// Reads an attachment's content and hash. If no row comes back, an empty AttachmentData is
    /// returned; DBNull columns become null arrays.
    /// </summary>
    public static AttachmentData GetAttachmentData(long attachID)
    {
      if (poolGetAttachmentData == null)
      {
        SqlCommand command = CustomSqlCommand();
        command.CommandText = "dbo.[GetAttachmentData]";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
        command.Parameters.Add(new SqlParameter("@attachID", SqlDbType.BigInt, 8));
        poolGetAttachmentData = new CommandPool("GetAttachmentData", command);
      }

      using (PooledCommand command = poolGetAttachmentData.GetCommand())
      {
        command.Parameters["@attachID"].Value = attachID;
				SqlCommand dbCommand = command.Command;
				using (ConnectionContext context = ConnectionContext.Current)
				{
					context.BindCommand(dbCommand);
					dbCommand.Transaction = context.Transaction;
					SqlDataReader reader = null;
					// The connection is opened here only if it was closed. In finally the reader
					// is closed first, and the connection is closed only in that case and only if
					// it is still open.
					bool closeConnection = dbCommand.Connection.State != ConnectionState.Open;
					try
					{
						if (closeConnection)
							dbCommand.Connection.Open();

						reader = dbCommand.ExecuteReader();

						if (reader.Read())
						{
							AttachmentData ret = new AttachmentData();

							//attach data
							if (reader[0] != DBNull.Value)
								ret.Data = (byte[])reader[0];
							else
								ret.Data = null;

							//attach hash
							if (reader[1] != DBNull.Value)
								ret.Hash = (byte[])reader[1];
							else
								ret.Hash = null;

							return ret;
						}
						else
							return new AttachmentData();
					}
					finally
					{
						if (reader != null)
						{
							reader.Close();
						}
						if (closeConnection && dbCommand.Connection.State == ConnectionState.Open)
							dbCommand.Connection.Close();
					}
				}
      }
    }

    /// <summary>
    /// Deletes attachments that carry the given item reference but whose IDs are not in
    /// attachmentsString, and logs the removed IDs. Each comma-separated entry is parsed as a long
    /// and rejoined, so " 4, 7" becomes "4,7". An empty or non-numeric entry throws FormatException
    /// before the database is touched, and a null string throws NullReferenceException.
    /// </summary>
    public static void DeleteAttachments(string itemreference,long DocID, string attachmentsString)
    {
      string attachIDs = string.Join(",", attachmentsString.Split(',').Select(id => long.Parse(id.Trim())));
      // One batch: the SELECT returns the rows about to be removed, then the DELETE removes them
      // using the same filter, so the logged IDs are the deleted ones.
      var sql = string.Format(@"SELECT AttachID FROM ABAttachments WHERE Reference = @Reference AND AttachID NOT IN ({0});
   DELETE FROM ABAttachments WHERE Reference = @Reference AND AttachID NOT IN ({0})", attachIDs);

      SqlCommand command = CustomSqlCommand();
      command.CommandText = sql;
      // A null reference is sent as an empty string, in which case only attachments whose
      // Reference is the empty string are affected.
      command.Parameters.Add(new SqlParameter("@Reference", SqlDbType.NVarChar, -1)).Value = itemreference ?? string.Empty;
      // A new pool is built on every call because the ID list is part of the SQL text.
      CommandPool deleteAttachmentsListPool = new CommandPool("poolDeleteAttachmentsList", command);

      using (ConnectionContext context = ConnectionContext.Current)
      {
        try
        {
          context.Open();
          context.BeginTransaction();
          using (PooledCommand listCommand = deleteAttachmentsListPool.GetCommand())
          {
            DataTable table = new DataTable();
            CommandUtils.ExecuteQuery(listCommand, table);
            var attachments = new List<String>();
            foreach (DataRow row in table.Rows)
            {
              attachments.Add(row["AttachID"].ToString());
            }
            if (table.Rows.Count > 0)
              SelraNia.Common.Logging.Log.GetLog().Debug("Attachments: " + string.Join(",",attachments) + " where deleted from the DB upon saving item: " + DocID);
            else
              SelraNia.Common.Logging.Log.GetLog().Debug("No attachments where deleted from the DB upon saving item: " + DocID);
          }
          context.Commit();
        }
        catch
        {
          // This catch takes any exception, not just SqlException, so every failure rolls back.
          if (context.InTransaction)
          {
            context.Rollback();
          }
          throw;
        }
        finally
        {
          context.Close();
        }
      }
    }
    
    /// <summary>
    /// Adds or updates a user's self reminder through AddOrUpdateReminders. The reminder time is
    /// converted to UTC before sending, and the last argument is fixed to false.
    /// </summary>
    public static void UpdateUserReminders(UserReminderDetails userReminder)
    {
      if (poolUpdateUserReminders == null)
      {
        SqlCommand command = CommandHelper.GetCommand("AddOrUpdateReminders");
        poolUpdateUserReminders = new CommandPool("AddOrUpdateReminders", command);
      }
      using (PooledCommand command = poolUpdateUserReminders.GetCommand())
      {
        CommandUtils.ExecuteNonQuery(command, userReminder.EntityID, userReminder.UserID, userReminder.AccountID, userReminder.SelfReminder.ToUniversalTime(), false);
      }
    }

    /// <summary>
    /// Sends parentID and the child IDs, packed into one string in array order, through
    /// SetChildrenOrdinal.
    /// </summary>
    public static void SetChildrenOrdinal(long parentID, long[] childIDs)
    {
      if (poolSetChildrenOrdinal == null)
      {
        SqlCommand command = CommandHelper.GetCommand("SetChildrenOrdinal");
        poolSetChildrenOrdinal = new CommandPool("SetChildrenOrdinal", command);
      }
      using (PooledCommand command = poolSetChildrenOrdinal.GetCommand())
      {
        var childrenIDs = DataUtil.GetDBArray(childIDs);
        CommandUtils.ExecuteNonQuery(command, parentID, childrenIDs);
      }
    }

    /// <summary>
    /// get docs by key field
    /// </summary>
    public static List<SelraNia.Common.Entities.Objects.LimitedDoc> GetDocsByKeyField(long accountID, long docID, long typeID, long fieldID, string value, long lastXDays)
    {

      // Finds documents of typeID whose key field matches value and that were created within the
      // last lastXDays days, using Dapper on a new connection. The procedure returns three result
      // sets, read in order: documents, field definitions, field values.
      List<SelraNia.Common.Entities.Objects.LimitedDoc> result = new List<SelraNia.Common.Entities.Objects.LimitedDoc>();
      List<SelraNia.Common.Entities.Objects.LimitedCustomField> listCF = new List<SelraNia.Common.Entities.Objects.LimitedCustomField>();
      List<SelraNia.Common.Entities.Objects.LimitedCustomField> listCFDef = new List<SelraNia.Common.Entities.Objects.LimitedCustomField>();

      Databases dbs = new Databases();
      SqlConnection conn = new SqlConnection(dbs.SelraNia);

      // The window starts at midnight today minus lastXDays (30 gives midnight thirty days ago)
      // and ends at the current time.
      DateTime dateX = System.DateTime.Today.AddDays(-lastXDays);

      var p = new DynamicParameters();
      p.Add("@AccountID", accountID, System.Data.DbType.Int64, System.Data.ParameterDirection.Input);
      p.Add("@DocID", docID, System.Data.DbType.Int64, System.Data.ParameterDirection.Input);
      p.Add("@TypeID", typeID, System.Data.DbType.Int64, System.Data.ParameterDirection.Input);
      p.Add("@FieldID", fieldID, System.Data.DbType.Int64, System.Data.ParameterDirection.Input);
      p.Add("@Value", value, System.Data.DbType.String, System.Data.ParameterDirection.Input);
      p.Add("@StartDate", dateX, System.Data.DbType.DateTime, System.Data.ParameterDirection.Input);
      p.Add("@EndDate", DateTime.Now, System.Data.DbType.DateTime, System.Data.ParameterDirection.Input);
      // The date filter column is fixed to CreatedOn, IsWeb to false and GroupID to -1.
      p.Add("@DateField", "CreatedOn", System.Data.DbType.String, System.Data.ParameterDirection.Input);
      p.Add("@IsWeb", false, System.Data.DbType.Boolean, System.Data.ParameterDirection.Input);
      p.Add("@GroupID", -1, System.Data.DbType.Int64, System.Data.ParameterDirection.Input);




      // The three Read calls must follow the order in which the procedure returns its result sets,
      // or rows map onto the wrong type.
      using (var multi = SqlMapper.QueryMultiple(conn, "GetDocsByKeyField", p, commandType: System.Data.CommandType.StoredProcedure))
      {
        result = multi.Read<SelraNia.Common.Entities.Objects.LimitedDoc>().ToList();
        listCFDef = multi.Read<SelraNia.Common.Entities.Objects.LimitedCustomField>().ToList();
        listCF = multi.Read<SelraNia.Common.Entities.Objects.LimitedCustomField>().ToList();

      }

      // Every document shares the same definitions list; each document's values are filtered by
      // DocID.
      foreach (SelraNia.Common.Entities.Objects.LimitedDoc doc in result)
      {
        doc.CustomFieldsDef = listCFDef;
        doc.CustomFields = listCF.Where(cf => cf.DocID == doc.DocID).ToList();
      }



      // With no matches, one placeholder with DocID -1 still carries the definitions, so the
      // returned list is never empty.
      if (result.Count == 0)
      {
        result.Add(new SelraNia.Common.Entities.Objects.LimitedDoc());
        result[0].DocID = -1;
        result[0].CustomFieldsDef = listCFDef;
        result[0].CustomFields = new List<SelraNia.Common.Entities.Objects.LimitedCustomField>();
      }
      return result;
    }

    /// <summary>
    /// Lists documents with a calendar reference and merges their per-principal rows: rows with the
    /// same ID become one item whose DelegatesIDs collects each PrincipalID. Rows (7, p1), (7, p2),
    /// (8, p3) give item 7 with [p1, p2] and item 8 with [p3]. The other fields come from the first
    /// row of each ID.
    /// </summary>
    public static List<SelraNia.Common.Entities.Objects.Appointment.CalendarReferenceItem> GetDocsByCalendarReference(long accountID, string calendarReference)
    {

      Databases dbs = new Databases();
      SqlConnection conn = new SqlConnection(dbs.SelraNia);

      Dictionary<long, SelraNia.Common.Entities.Objects.Appointment.CalendarReferenceItem> result = new Dictionary<long, SelraNia.Common.Entities.Objects.Appointment.CalendarReferenceItem>();

      var p = new DynamicParameters();
      p.Add("@AccountID", accountID, System.Data.DbType.Int32, System.Data.ParameterDirection.Input);
      p.Add("@calendarReference", calendarReference, System.Data.DbType.String, System.Data.ParameterDirection.Input);
      var result2 = Dapper.SqlMapper.Query<SelraNia.Common.Entities.Objects.Appointment.CalendarReferenceItemServer>(conn, "GetDocsByCalendarReference", p, commandType: System.Data.CommandType.StoredProcedure).ToList();
      foreach (var item in result2)
      {
        if (!result.ContainsKey(item.ID))
        {
          result.Add(item.ID, new SelraNia.Common.Entities.Objects.Appointment.CalendarReferenceItem
          {
            ID = item.ID,
            Subject = item.Subject,
            DocType = item.DocType,
            CalendarReference = item.CalendarReference,
            ScheduledTo = item.ScheduledTo,
            DelegatesIDs = new List<long> { item.PrincipalID }
          });
        }
        else
        {
          result[item.ID].DelegatesIDs.Add(item.PrincipalID);
        }
      }


      return result.Values.ToList();
    }

    /// <summary>
    /// Lists the account's calendar-referenced documents; rows map straight onto
    /// CalendarReferenceItem with no grouping.
    /// </summary>
    public static List<SelraNia.Common.Entities.Objects.Appointment.CalendarReferenceItem> GetDocsCalendarReferenceByUserID(long accountID)
    {

      Databases dbs = new Databases();
      SqlConnection conn = new SqlConnection(dbs.SelraNia);

      var p = new DynamicParameters();
      p.Add("@AccountID", accountID, System.Data.DbType.Int32, System.Data.ParameterDirection.Input);

      var result = Dapper.SqlMapper.Query<SelraNia.Common.Entities.Objects.Appointment.CalendarReferenceItem>(conn, "GetDocsCalendarReferenceByUserID", p, commandType: System.Data.CommandType.StoredProcedure).ToList();


      return result;
    }

    /// <summary>
    /// Reads key-field values for taskID and details.TemplateID over a window of
    /// DuplicatesSearchXDaysBefore days ending now, dated by CreatedOn. DuplicatesIncludeSubject is
    /// passed through. It walks a SqlDataReader directly on the context's connection.
    /// </summary>
    public static List<CustomFieldExStruct> GetDocsByKeyFields(long taskID, TaskDetails details)
    {
      List<CustomFieldExStruct> result = new List<CustomFieldExStruct>();

      if (GetCustomFieldsByKeyFields == null)
      {
        SqlCommand command = CommandHelper.GetCommand("GetCustomFieldsByKeyFields");
        GetCustomFieldsByKeyFields = new CommandPool("GetCustomFieldsByKeyFields", command);
      }
      using (PooledCommand command = GetCustomFieldsByKeyFields.GetCommand())
      {
        DateTime dateX = System.DateTime.Today.AddDays(-details.DuplicatesSearchXDaysBefore);
        command.Parameters["@DocID"].Value = taskID;
        command.Parameters["@TypeID"].Value = details.TemplateID;
        command.Parameters["@StartDate"].Value = dateX;
        command.Parameters["@EndDate"].Value = DateTime.Now;
        command.Parameters["@DateField"].Value = "CreatedOn";
        command.Parameters["@DuplicatesIncludeSubject"].Value = details.DuplicatesIncludeSubject;
        SqlCommand dbCommand = command.Command;
        using (ConnectionContext context = ConnectionContext.Current)
        {
          context.BindCommand(dbCommand);
          dbCommand.Transaction = context.Transaction;
          // The connection is opened only if it was closed, and finally closes it only in that
          // case.
          bool closeConnection = dbCommand.Connection.State != ConnectionState.Open;
          if (closeConnection)
            dbCommand.Connection.Open();
          try
          {
            using (SqlDataReader dataReader = dbCommand.ExecuteReader())
            {
              while (dataReader.Read())
              {
                CustomFieldExStruct item = new CustomFieldExStruct();
                item.DocID = dataReader.GetInt64(0);
                item.Subject = dataReader.GetString(1);
                item.FieldID = dataReader.GetInt64(2);
                // NULL columns become sentinels: a null string, long.MinValue, double.MinValue and
                // DateTime.MinValue. DocID, Subject and FieldID must be non-null, or the typed
                // getters throw.
                item.StringValue = dataReader.IsDBNull(3) ? null : dataReader.GetString(3);
                item.IntValue = dataReader.IsDBNull(4) ? long.MinValue : dataReader.GetInt64(4);
                item.FloatValue = dataReader.IsDBNull(5) ? double.MinValue : dataReader.GetDouble(5);
                item.DateValue = dataReader.IsDBNull(6) ? DateTime.MinValue : dataReader.GetDateTime(6);
                result.Add(item);
              }
              dataReader.Close();
              return result;
            }
          }
          finally
          {
            if (closeConnection)
              dbCommand.Connection.Close();
          }
        }
      }
    }
	  /// <summary>
	  /// Builds the AddCustomFieldToDoc pool if it is missing. AddCustomField and
	  /// SetCustomFieldValues both call it before borrowing a command.
	  /// </summary>
	  private static void ensureAddCustomFieldPool()
	  {
		  if (poolAddCustomField == null)
		  {
			  SqlCommand command = CustomSqlCommand();
			  command.CommandText = "dbo.[AddCustomFieldToDoc]";
			  command.CommandType = CommandType.StoredProcedure;
			  command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
			  command.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
			  command.Parameters.Add(new SqlParameter("@principalID", SqlDbType.BigInt, 8));
			  command.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
			  poolAddCustomField = new CommandPool("AddCustomFieldToDoc", command);
		  }
	  }
	  private static void PreparePoolUpdateCustomField()
	  {
		  SqlCommand command = CustomSqlCommand();
		  command.CommandText = "dbo.[CustomFieldUpdate]";
		  command.CommandType = CommandType.StoredProcedure;
		  command.Parameters.Add(new SqlParameter("@DocID", SqlDbType.BigInt));
		  command.Parameters.Add(new SqlParameter("@FieldID", SqlDbType.BigInt));
		  command.Parameters.Add(new SqlParameter("@PrincipalID", SqlDbType.BigInt));
		  command.Parameters.Add(new SqlParameter("@StringValue", SqlDbType.NText));
		  command.Parameters.Add(new SqlParameter("@IntValue", SqlDbType.BigInt));
		  command.Parameters.Add(new SqlParameter("@FloatValue", SqlDbType.Float));
		  command.Parameters.Add(new SqlParameter("@DateValue", SqlDbType.DateTime));
		  command.Parameters.Add(new SqlParameter("@ExtraValue", SqlDbType.NVarChar));
		  command.Parameters.Add(new SqlParameter("@UpdateMask", SqlDbType.Int));
		  command.Parameters.Add(new SqlParameter("@IsManualCalc", SqlDbType.Bit));
		  command.Parameters.Add(new SqlParameter("@PropertiesJSON", SqlDbType.NVarChar));
		  poolUpdateCustomField = new CommandPool("CustomFieldUpdate", command);
	  }
    /// <summary>
    /// Builds the bookmark pool. UpdateNumeratorParentDocIDBookmark calls it only while the pool is
    /// null.
    /// </summary>
    private static void PrepareUpdateNumeratorParentDocIDBookmark()
    {
      SqlCommand command = CustomSqlCommand();
      command.CommandText = "dbo.[UpdateNumeratorParentDocIDBookmark]";
      command.CommandType = CommandType.StoredProcedure;
      command.Parameters.Add(new SqlParameter("@DocID", SqlDbType.BigInt));
      command.Parameters.Add(new SqlParameter("@ParentDocID", SqlDbType.BigInt));
      command.Parameters.Add(new SqlParameter("@FieldID", SqlDbType.BigInt));
      poolUpdateNumeratorParentDocIDBookmark = new CommandPool("UpdateNumeratorParentDocIDBookmark", command);
    }

    /// <summary>
    /// Counterpart of the bookmark pool without a field ID, called by
    /// UpdateNumeratorParentDocIDValue only while the pool is null.
    /// </summary>
    private static void PrepareUpdateNumeratorParentDocIDValue()
    {
      SqlCommand command = CustomSqlCommand();
      command.CommandText = "dbo.[UpdateNumeratorParentDocIDValue]";
      command.CommandType = CommandType.StoredProcedure;
      command.Parameters.Add(new SqlParameter("@DocID", SqlDbType.BigInt));
      command.Parameters.Add(new SqlParameter("@ParentDocID", SqlDbType.BigInt));
      poolUpdateNumeratorParentDocIDValue = new CommandPool("UpdateNumeratorParentDocIDValue", command);
    }
  }
}
