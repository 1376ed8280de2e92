/*
 * Serves influencing lookups, where a template field is mapped to a column of a customer table so
 * that typing a value can fill other fields from the matching row. Table definitions and their
 * column lists come from ABInfluencingTables and INFORMATION_SCHEMA. The mapping rows come from
 * the template. GetInfluencingValuesByStr builds a query that finds the row whose key column
 * equals the typed text and returns each other mapped column as an IDValue, after the static
 * helpers turn lookup text into lookup IDs and user values into name|id lists. One shared instance
 * is reached through Modal.
 */
using SelraNia.Common;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.AdminConsole;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.InfluencingTables;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Common.Logging;
using LookupValue = SelraNia.Shared.Web.Common.Entities.Templates.LookupValue;

namespace SelraNia.Server.Data.Dashboard
{
    public class InfluencingModal : BaseModal
    {
        #region Singleton
        /// <summary>
        /// Holds the shared instance. It is null until Modal is first read, which creates it; later
        /// reads return the same object.
        /// </summary>
        static InfluencingModal _Modal { get; set; }

        public static InfluencingModal Modal
        {
            get
            {
                if (_Modal == null)
                    _Modal = new InfluencingModal();

                return _Modal;
            }
        }
        #endregion

        #region Public Methods
        public InfluencingTables GetInfluencingTables()
        {
            #region Initialize sql
            // The cache is checked under the fixed key "InfluencingTables", and on a hit the
            // stored object is returned without querying.
            InfluencingTables res = EntityBaseCache<InfluencingTables>.GetItem("InfluencingTables");
            if (res == null)
            {
                // The SELECT INTO returns no result set, so the batch yields two. The first holds
                // every row of ABInfluencingTables. The second has one row per column of each
                // listed table, with that table's ID as ID and the column name as Value, joined on
                // table name.
                string sql = @"
				SELECT
					*
				INTO #InfluencingTables
				FROM ABInfluencingTables IT 

				SELECT
					*
				FROM #InfluencingTables

				SELECT
					IT.InfluencingTableID AS ID
					,C.COLUMN_NAME AS Value
				FROM INFORMATION_SCHEMA.COLUMNS C
				INNER JOIN #InfluencingTables IT ON IT.Name = C.TABLE_NAME
			";
                #endregion

                #region Collect data
                var db = GetDB();
                // The first result set is mapped to ABInfluencingTable and the second to IDValue,
                // in the order of the SELECTs.
                var dbres = db.FetchMultiple<ABInfluencingTable, IDValue>(sql);
                #endregion

                #region Return result
                res = new InfluencingTables()
                {
                    Tables = dbres.Item1,
                    TablesColumns = dbres.Item2,
                };

                EntityBaseCache<InfluencingTables>.GetItem("InfluencingTables");
                #endregion
            }

            return res;
        }

        /// <summary>
        /// Returns every value of the column mapped to fieldID that contains str anywhere; for
        /// example "ab" matches both "xab" and "abc".
        /// </summary>
        public List<string> GetInfluencingTableValues(long fieldID, string str)
        {
            Log.GetLog().DebugFormat("Entering GetInfluencingTableValues, fieldID: {0}, str: {1}", fieldID, str);

            var res = new List<string>();
            try
            {
                var parms = new
                {
                    Str = str,
                    FieldID = fieldID,
                };

                // A doubled @ is NPoco's escape for a literal @, so the @@ names reach SQL Server
                // as local variables while @FieldID and @Str stay parameters. The mapped column
                // and table names are wrapped in QUOTENAME, and the search text goes to
                // sp_executesql as a parameter.
                string sql = @";
DECLARE @@TableID BIGINT
DECLARE @@ColumnName NVARCHAR(MAX)

SELECT TOP (1) @@ColumnName = ColumnName , @@TableID = TableID
FROM ABInfluencingMappings 
WHERE InfluencingFieldID = @FieldID

DECLARE @@TableName NVARCHAR(MAX) =
(
	SELECT TOP (1) Name 
	FROM ABInfluencingTables 
	WHERE InfluencingTableID = @@TableID
)

DECLARE @@Sql NVARCHAR(MAX) = N'SELECT ' + QUOTENAME(@@ColumnName) + N' FROM ' + QUOTENAME(@@TableName) + N' WHERE ' + QUOTENAME(@@ColumnName) + N' LIKE ''%'' + @@Search + ''%'''

EXEC sp_executesql @@Sql, N'@@Search NVARCHAR(MAX)', @@Search = @Str";

                var db = GetDB();
                res = db.Fetch<string>(sql, parms);
            }
            catch(Exception ex)
            {
                // Any failure is logged with both inputs and turns into an empty list, so callers
                // never see the exception.
                Log.GetLog().Error("Error in GetInfluencingTableValues for fieldID: " + fieldID + " and str: '" + str + "'. returning empty result", ex);
                res = new List<string>();
            }

            Log.GetLog().DebugFormat("Exiting GetInfluencingTableValues, number of results: {0}, str: {1}", res.Count, str);
            return res;
        }

        public List<IDValue> GetInfluencingValuesByStr(FullTemplate template, long fieldID, string str)
        {
            // Each mapping row names a target FieldID and the ColumnName in the influencing table
            // that feeds it. The row whose FieldID equals fieldID itself supplies the column that
            // is searched.
            var mappings = template.InfluencingMapping.Where(m => m.InfluencingFieldID == fieldID).ToList();

            #region Check if the field is a user
            var fieldRel = template.FieldRelations.FirstOrDefault(f => f.FieldID == fieldID);
            var field = template.Fields.FirstOrDefault(f => f.FieldID == fieldID);
            int num;
            // For a User field whose input is a numeric principal ID, the ID is swapped for the
            // user property chosen by the TemplateExtra "SendData" setting, such as the login
            // name. A missing or non-numeric setting, or a value not in the switch, leaves str
            // unchanged.
            if (field.DataType == (int)FieldTypeEnum.User && int.TryParse(str, out num))
            {
                var user = AdminModal.UsersLogic.GetFullPrincipal(num);
                dynamic TemplateExtra = fieldRel.TemplateExtra != null ? JSONHelper.ToObject<dynamic>(fieldRel.TemplateExtra) : null;
                int type = 0;
                if (TemplateExtra != null && int.TryParse(TemplateExtra["SendData"], out type))
                {
                    switch ((SendDataEnum)type)
                    {
                        case SendDataEnum.UserName:
                            str = user.PrincipalName;
                            break;
                        case SendDataEnum.UserLogin:
                            str = user.LoginName;
                            break;
                        case SendDataEnum.UserMail:
                            str = user.Email;
                            break;
                        case SendDataEnum.UserAccountName:
                            str = user.UserName;
                            break;
                        default:
                            break;
                    }
                }
            }
            #endregion

            // Keyed by target field; if two mappings share a FieldID, the later one wins.
            var dic = new Dictionary<long, ABInfluencingMapping>();
            mappings.ForEach(i =>
            {
                dic[i.FieldID] = i;
            });

            // Both dictionaries are used only as sets. They mark which target fields need user or
            // lookup conversion of the value read back.
            Dictionary<long, long> userFieldsDic = new Dictionary<long, long>();
            Dictionary<long, long> lookupFieldDic = new Dictionary<long, long>();
            template.Fields.ForEach(i =>
            {
                if (i.DataType == (int)FieldTypeEnum.User)
                {
                    userFieldsDic[i.FieldID] = i.FieldID;
                }

                if (i.DataType == (int)FieldTypeEnum.LookupValue || i.DataType == (int)FieldTypeEnum.LookupQuery)
                {
                    lookupFieldDic[i.FieldID] = i.FieldID;
                }
            });

            var res = new List<IDValue>();

            // With no mapping that targets fieldID itself there is no key column, so the result
            // stays empty. It also stays empty when the mapped table is not among the known
            // influencing tables.
            if (dic.ContainsKey(fieldID))
            {
                var map = dic[fieldID];
                var infTables = GetInfluencingTables();
                var infTable = infTables.Tables.Find(i => i.InfluencingTableID == map.TableID);
                if (infTable != null)
                {
                    var parms = new
                    {
                        Str = str,
                    };
                    // For example, mappings {10, Code} and {11, Name} with key field 10 give
                    // SELECT A.[Code] AS [10], A.[Name] AS [11] ... WHERE A.[Code] = @str. Each
                    // column therefore comes back named by its target field ID.
                    string columnsSQL = "";
                    string columnsDelimiter = "";
                    mappings.ForEach(i =>
                    {
                        columnsSQL += "\r\n\t\t\t\t\t\t" + columnsDelimiter;
                        columnsSQL += "A.[" + i.ColumnName + "] AS [" + i.FieldID + "]";
                        columnsDelimiter = ",";
                    });

                    string sql = @"
					SELECT
					" + columnsSQL + @"
					FROM [" + infTable.Name + @"] A
					WHERE A.[" + map.ColumnName + @"] = @str
					";

                    var db = GetDB();
                    // The row is read as a dynamic object and cast to a string-keyed dictionary,
                    // so columns can be read by their field-ID aliases. At most one matching row
                    // is expected.
                    var item = db.SingleOrDefault<object>(sql, parms);
                    if (item != null)
                    {
                        IDictionary<string, object> itemDic = (IDictionary<string, object>)item;
                        mappings.ForEach(i =>
                        {
                            // The searched field is left out of the result, and null cells become
                            // empty strings before conversion.
                            if (i.FieldID != fieldID)
                            {
                                if (itemDic.ContainsKey(i.FieldID + ""))
                                {
                                    string value = itemDic[i.FieldID + ""] != null ? itemDic[i.FieldID + ""] + "" : "";

                                    // Text lookup values become lookup IDs, and user values become
                                    // name|id lists, before they are added.
                                    if (lookupFieldDic.ContainsKey(i.FieldID))
                                    {
                                        value = GetLookupFieldValue(i, template, value);
                                    }

                                    if (userFieldsDic.ContainsKey(i.FieldID))
                                    {
                                        value = GetUsersNameID(value, i.FieldID);
                                    }

                                    res.Add(new IDValue(i.FieldID, value));
                                }
                            }
                        });
                    }
                }
            }

            return res;
        }

        public List<IDValue> GetInfluencingValuesByStr(long delegateID, long templateID, long fieldID, string str)
        {
            // Loads the template for the delegate and template IDs, then runs the template-based
            // lookup above.
            var template = TemplateModal.Modal.GetTemplate(delegateID, templateID, false);
            var res = GetInfluencingValuesByStr(template, fieldID, str);
            return res;
        }

        /// <summary>
        /// Converts a comma-separated user value into name|id pairs joined by commas. If the first
        /// entry is numeric, every numeric entry is resolved as a principal ID, so "5,7" becomes
        /// "NameA|5,NameB|7"; entries that don't parse or resolve are dropped. Otherwise each entry
        /// is a name searched through UserModal, and names with no result are dropped.
        /// </summary>
        public static string GetUsersNameID(string value, long fieldID)
        {
            string sep = "";
            try
            {
                // An empty value, or one made only of commas, gives no entries and falls to the
                // name branch, which returns an empty string.
                var values = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                long num;
                if (values != null && values.Length > 0 && long.TryParse(values[0], out num))
                {
                    value = "";
                    foreach (string id in values)
                    {
                        if (long.TryParse(id, out num))
                        {
                            var principal = DashboardModal.Modal.GetPrincipal(num);
                            if (principal != null)
                            {
                                // Commas inside the name are replaced with '¸' so they cannot be
                                // read as list separators.
                                value += sep + principal.PrincipalName.Replace(',', '¸') + "|" + num;
                                sep = ",";
                            }
                        }
                    }
                }
                else
                {
                    value = "";
                    foreach (string userName in values)
                    {
                        var users = UserModal.Modal.GetUsersByStr(userName, FindPrincipalTypeEnum.All, false);
                        if (users != null && users.Count > 0)
                        {
                            // The preferred match is the first one whose display text contains the
                            // searched name in parentheses, ignoring case; searching "x1" picks
                            // "Some User (X1)". Otherwise the first result is used.
                            var user = users.FirstOrDefault(u => u.text.ToLower().IndexOf("(" + (userName + "").ToLower() + ")") >= 0);
                            if (user != null)
                            {
                                value += sep + user.text + "|" + user.id;
                                sep = ",";
                            }
                            else
                            {
                                value += sep + users[0].text + "|" + users[0].id;
                                sep = ",";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error, including a null value failing at Split, is logged and yields an
                // empty string.
                Log.GetLog().Error("Failed to fetch users by name fieldID: " + fieldID, ex);
                value = string.Empty;
            }
            return value;
        }

        /// <summary>
        /// Converts text lookup values into lookup IDs using the target field's LookupValues from
        /// the template. Conversion only happens when the first entry is not numeric; values that
        /// start with a number, empty values, or fields missing from the template come back
        /// unchanged. Matching is exact, and IDs follow the order of LookupValues: "Red,Blue" with
        /// Blue=3 listed before Red=4 gives "3,4".
        /// </summary>
        public static string GetLookupFieldValue(ABInfluencingMapping field, FullTemplate template, string value)
        {
            string sep = "";
            try
            {
                var values = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                long lookup;
                if (values != null && values.Length > 0 && !long.TryParse(values[0], out lookup))
                {
                    var fld = template.Fields.FirstOrDefault(f => f.FieldID == field.FieldID);
                    if (fld != null)
                    {
                        value = "";
                        foreach (LookupValue lookupValue in fld.LookupValues)
                        {
                            if (values.Contains(lookupValue.Value))
                            {
                                value += sep + lookupValue.ID;
                                sep = ",";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and produce an empty string instead of the input.
                Log.GetLog().Error("Failed to fetch Lookup Values by name FieldID: " + field.FieldID, ex);
                value = string.Empty;
            }
            return value;
        }

        /// <summary>
        /// Returns true when ABInfluencingTables has at least one row; only the first row is
        /// fetched.
        /// </summary>
        public bool HasCustomerInfluencingTables()
        {
            NPoco.Database db = GetDB();
            string sql = "SELECT * FROM ABInfluencingTables";
            dynamic result = db.FirstOrDefault<ABInfluencingTable>(sql);
            return result != null;
        }
        #endregion
    }
}
