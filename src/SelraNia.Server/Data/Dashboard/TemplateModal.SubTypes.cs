/*
 * Saves a template's custom tabs, sub-types and existing sub-type links, grants write rights on
 * sub-templates, and finds the users that a template's rights reach. SaveSubTypes remaps negative
 * parent field ids, builds an in-memory parent/child tree with AddSubTypeToHierarchy, deletes the
 * template's rows and re-inserts the tree through InsertSubTypeHierarchy, so each child row gets
 * its parent's new ID. SaveCustomTabs and AddPermissionToSubTypes each gather their statements
 * into one SQL string and run it with a single Execute call. Database access goes through an NPoco
 * database passed in by the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Web;
using System.Web.Caching;
using System.Web.Script.Serialization;
using System.Web.Security;
using System.Web.SessionState;
using System.Xml.Serialization;
using Aspose.Cells;
using Aspose.Pdf;
using Aspose.Slides;
using Aspose.Words;
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using fastJSON;
using NPoco;
using System.Xml.Linq;
using SelraNia.Server;
using SelraNia.Common;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Server.Data;
namespace SelraNia.Server.Data.Dashboard
{
public partial class TemplateModal: BaseModal {

    #region Template Helpers

    private List<PrincipalItem> GetUsersWithTemplateRights(FullTemplate template, NPoco.Database db)
    {
        List<PrincipalItem> userList = new List<PrincipalItem>();

        // A right for principal 1 with access right 2 on this template short-circuits to every
        // regular user; otherwise only the listed principals and members of listed groups are
        // returned.
        if (template.TemplateRights.Exists(i => i.TemplateID == template.TemplateID && i.PrincipalID == 1 && i.AccessRight == 2))
        {
            userList = GetAllRegularUsers(db);
        }
        else
        {
            // An empty rights list gives an empty string, so the query is skipped and an empty
            // list is returned.
            string templateRightIds = String.Join(",", template.TemplateRights.ConvertAll(i => i.PrincipalID));
            if (!string.IsNullOrWhiteSpace(templateRightIds))
            {

                // The first half takes listed principals that are not groups, and the second half
                // expands listed groups into their members. UNION removes a user who qualifies
                // both directly and through a group. A ClientType other than 1 or 2 falls through
                // the CASE and yields NULL for IsWeb.
                string sql = @"
SELECT DISTINCT 
P.PrincipalID
,CASE 
	WHEN U.ClientType = 1 THEN CAST(0 AS BIT)
	WHEN U.ClientType = 2 THEN CAST(1 AS BIT)
END AS IsWeb
FROM ABPrincipals P
INNER JOIN ABUsers U ON U.PrincipalID = P.PrincipalID
WHERE P.PrincipalID IN (" + templateRightIds + @") AND PrincipalType <> 2 AND U.UserType = 10
UNION 
SELECT 
GM.MemberID AS PrincipalID
,CASE 
	WHEN U.ClientType = 1 THEN CAST(0 AS BIT)
	WHEN U.ClientType = 2 THEN CAST(1 AS BIT)
END AS IsWeb 
FROM ABPrincipals G
INNER JOIN ABGroupMembers GM on GM.GroupID = G.PrincipalID
INNER JOIN ABUsers U ON U.PrincipalID = GM.MemberID
WHERE G.PrincipalID  IN (" + templateRightIds + @") AND PrincipalType = 2 AND U.UserType = 10                    ";
                userList = db.Fetch<PrincipalItem>(sql);
            }
        }
        return userList;
    }

    private static List<PrincipalItem> GetAllRegularUsers(NPoco.Database db)
    {

        // Uses the same filter and IsWeb mapping as the query above, but takes every principal
        // with an ID above 1.
        string sql = @"
	SELECT DISTINCT 
		P.PrincipalID
		,CASE 
			WHEN U.ClientType = 1 THEN CAST(0 AS BIT)
			WHEN U.ClientType = 2 THEN CAST(1 AS BIT)
		END AS IsWeb
	FROM ABPrincipals P
	INNER JOIN ABUsers U ON U.PrincipalID = P.PrincipalID
	WHERE P.PrincipalID > 1 AND U.UserType = 10
";
        List<PrincipalItem> userList = db.Fetch<PrincipalItem>(sql);
        return userList;
    }

    private void SaveCustomTabs(long delegateID, FullTemplate template, NPoco.Database db)
    {
        string sql = String.Empty;
        try
        {
            // Tabs still in this list after the loop are deleted, so each tab that is matched
            // below is removed from it.
            List<ABCustomTab> existingTabs = db.Fetch<ABCustomTab>("SELECT * FROM ABCustomTabs WHERE TemplateID = @TemplateID", new { @TemplateID = template.TemplateID });

            int sortOrder = 1;
            ABCustomTab oldTab = null;
            List<object> args = new List<object>();
            // Appends a value to args and returns its positional placeholder: the first call
            // returns "@0", the second "@1", so the placeholders line up with args.ToArray() in
            // the final Execute.
            Func<object, string> addParam = v =>
            {
                args.Add(v);
                return "@" + (args.Count - 1);
            };

            // sortOrder follows the tabs' order in the template and counts every tab, whichever
            // branch runs. Example: three tabs get 1, 2 and 3.
            template.CustomTabs.ForEach(t =>
            {
                oldTab = null;
                if (t.TabID <= 0)
                {
                    // The INSERT names no columns, so the values must follow the table's column
                    // order. Single quotes are stripped from the name before it is bound.
                    sql += @"
                            INSERT INTO ABCustomTabs VALUES (" + template.TemplateID + ", " + t.SystemTabID + ", " + addParam(t.Name.Replace("'", "")) + ", " + (t.Active == true ? 1 : 0) + ", " + addParam(t.Lang ?? "") + ", " + sortOrder + ")";
                }
                else if (t.SystemTabID > 0)
                {
                    // System tabs are matched by SystemTabID instead of TabID, and only a changed
                    // SortOrder or Lang is written. If no existing row matches, nothing is emitted
                    // for that tab.
                    oldTab = existingTabs.Find(tab => t.SystemTabID == tab.SystemTabID);
                    if (oldTab != null)
                    {
                        if (oldTab.SortOrder != sortOrder)
                        {
                            sql += @"
                                UPDATE ABCustomTabs SET SortOrder = " + sortOrder + " WHERE TabID = " + oldTab.TabID;
                        }

                        if (oldTab.Lang != t.Lang)
                        {
                            sql += @"
                                UPDATE ABCustomTabs SET Lang = " + addParam(t.Lang ?? "") + " WHERE TabID = " + oldTab.TabID;
                        }
                    }
                }
                else if (t.TabID > 0)
                {
                    // The row is updated by the incoming TabID even when Find returns null. In
                    // that case nothing is removed from the delete list.
                    oldTab = existingTabs.Find(tab => t.TabID == tab.TabID);
                    sql += @"
                        UPDATE ABCustomTabs SET Name = " + addParam(t.Name ?? "") + ", Active = " + (t.Active == true ? 1 : 0) + ", Lang = " + addParam(t.Lang ?? "") + ", SortOrder = " + sortOrder + " WHERE TabID = " + t.TabID;
                }

                sortOrder++;
                if (oldTab != null)
                {
                    existingTabs.Remove(oldTab);
                }
                
            });

            if (existingTabs != null && existingTabs.Count > 0)
            {
                existingTabs.ForEach(t => {
                    sql += @"
                                DELETE ABCustomTabs WHERE TabID = " + t.TabID;
                });
            }
            if (sql.Length > 0)
            {
                // Every insert, update and delete runs as one batch. A failure is logged together
                // with the built SQL and is not rethrown.
                db.Execute(sql, args.ToArray());
            }
        }
        catch (Exception ex)
        {
            Log.ServerLog.Error("Error in Saving custom tabs in Template " + template.TemplateID + ", sql: " + sql, ex);
        }
    }

    private void UpdateSubTypeParntFields(FullTemplate template, Dictionary<long, long> dic)
    {
        template.SubTypes.ForEach(i => {
            // Only negative ids that the dictionary knows are replaced. Example: ParentFieldId -3
            // with dic[-3] = 42 becomes 42; positive or unmapped ids stay as they are.
            if (i.ParentFieldId != null && i.ParentFieldId < 0 && dic.ContainsKey((long)i.ParentFieldId))
            {
                i.ParentFieldId = dic[(long)i.ParentFieldId];
            }
        });
    }

    private void SaveSubTypes(long delegateID, FullTemplate template, NPoco.Database db, Dictionary<long, long> dic)
    {
        Log.ServerLog.Debug("Entering SaveSubTypes delegateID: " + delegateID + " TemplateID:" + template.TemplateID);
        
        UpdateSubTypeParntFields(template, dic);

        List<ABTemplateExistingSubType> existingSubTypes = new List<ABTemplateExistingSubType>();

        int sortOrder = 1;
        SubTypeHierarchy subTypeHierarchyList = new SubTypeHierarchy();
        subTypeHierarchyList.ParentSubType = null;
        subTypeHierarchyList.ChildSubTypes = new List<SubTypeHierarchy>();
        Dictionary<string, SubType> pendingSubTypesDic = new Dictionary<string, SubType>();

        template.SubTypes.ForEach(i => {
            // When the view is found, the sub-type's columns are replaced with the view's columns,
            // and an integer ID column is put first if the view lacks one.
            if (i.SubTemplateID != -1 && i.ViewID > 0)
            {
                ViewItem vi = DashboardModal.Modal.GetView(delegateID, i.ViewID);
                if(vi != null)
                {
                    i.Columns = DashboardModal.Modal.GetView(delegateID, i.ViewID).Columns;
                    if (!i.Columns.Exists(c => c.Name == "ID"))
                        i.Columns.Insert(0, new ColumnItem(-1, "ID", (int)ColumnType.Integer, (int)ViewColumnDataSource.Table));
                    
                }
                
            }
            var s = i.TableName;

            // Every sub-type is keyed by TableName. Two sub-types with the same TableName make Add
            // throw before anything is deleted.
            pendingSubTypesDic.Add(s, i);
        });

        // Each pass places the sub-types whose parent node is already in the tree, so sortOrder
        // follows the order of placement. The loop stops when a pass places nothing. Sub-types
        // with SubTemplateID -1 or ViewID <= 0, and those whose parent is never placed, stay
        // pending and are not inserted.
        while (pendingSubTypesDic.Keys.Count > 0)
        {
            int pendingCount = pendingSubTypesDic.Keys.Count;
            template.SubTypes.ForEach(i => {
                if (i.SubTemplateID != -1 && i.ViewID > 0 && pendingSubTypesDic.ContainsKey(i.TableName))
                {
                    if (AddSubTypeToHierarchy(template, i, sortOrder, ref subTypeHierarchyList))
                    {
                        pendingSubTypesDic.Remove(i.TableName);
                        sortOrder++;
                    }
                }
            });
            if (pendingSubTypesDic.Keys.Count == pendingCount)
            {
                break;
            }
        }

        // All sub-type and existing sub-type rows for the template are removed before the tree is
        // re-inserted. This delete runs outside any transaction.
        db.Execute(@"
			DELETE FROM ABTemplateSubTypes WHERE TemplateID = @TemplateID
            DELETE FROM ABTemplateExistingSubTypes WHERE TemplateID = @TemplateID
			", new
        {
            TemplateID = template.TemplateID                
        }); 
        
        List<ABTemplateSubType> subTypes = new List<ABTemplateSubType>();

        try
        {
            if(template.SubTypes.Count > 0)
            {
                InsertSubTypeHierarchy(db, subTypeHierarchyList, ref subTypes);
            }
        }
        catch (Exception ex)
        {
            Log.ServerLog.Error("Error in Saving Template sub types", ex);
            throw;
        }

        /************** Save Existing SubTypes ****************/

        Dictionary<string, long> subTypesTableDic = new Dictionary<string, long>();
        // Maps each inserted table name to the ID of its new row, so existing sub-types can be
        // linked to the re-created rows.
        foreach (ABTemplateSubType t in subTypes)
        {
            subTypesTableDic[t.TableName] = t.ID;
        }

        template.ExistingSubTypes.ForEach(i =>
        {
            // TableID is 0 when no inserted sub-type has the same table name.
            existingSubTypes.Add(new ABTemplateExistingSubType
            {
                ExistingTemplateID = i.ExistingTemplateID,
                TemplateID = template.TemplateID,                
                ViewID = i.ViewID,
                TableID = subTypesTableDic.ContainsKey(i.TableName) ? subTypesTableDic[i.TableName] : 0,                
                Duplicate = i.Duplicate
            });
        });
        try
        {
            if (existingSubTypes.Count > 0)
            {
                // The existing sub-type rows are inserted in one transaction. On failure it is
                // aborted and logged but not rethrown, so the sub-type rows inserted above remain.
                db.BeginTransaction();
                foreach (ABTemplateExistingSubType e in existingSubTypes)
                {
                    db.Insert<ABTemplateExistingSubType>(e);
                }
                db.CompleteTransaction();
            }
        }
        catch (Exception ex)
        {
            db.AbortTransaction();
            Log.ServerLog.Error("Error in Saving Template existing sub types", ex);
        }

        /************** END Save Existing SubTypes ****************/

        Log.ServerLog.Debug("Exiting SaveSubTypes");
    }

    private void AddPermissionToSubTypes(FullTemplate template, NPoco.Database db, long delegateID)
    {
        ABTemplateRight templateRight = ((ABTemplateRight)template.TemplateRights.FirstOrDefault(t => t.PrincipalID == delegateID));
        Log.ServerLog.Debug("add permission to sub types");
        // Runs only when the delegate's own right on this template is Prohibited and the template
        // has sub-types.
        if(templateRight != null && templateRight.AccessRight == (int)TemplateAccessRight.Prohibited
            && template.SubTypes != null && template.SubTypes.Count > 0)
        {            
            string sql = "";
            var args = new { AccessRight = (int)TemplateAccessRight.Write };
            foreach (ABTemplateRight tr in template.TemplateRights)
            {
                // Each other principal above 1 whose right is Prohibited gets a Write right on
                // every sub-template with a positive ID, unless it already has a row there.
                if(tr.PrincipalID != delegateID && tr.PrincipalID > 1 && tr.AccessRight == (int)TemplateAccessRight.Prohibited)
                {
                    foreach(SubType sub in template.SubTypes)
                    {
                        if(sub.SubTemplateID > 0)
                        {
                            // NPoco treats @@ as an escaped @, so these reach SQL Server as the
                            // local variables declared in the prefix below, while @AccessRight is
                            // bound from args.
                            sql += @"
							set @@CurrentTemplateID = " + sub.SubTemplateID + @"
							set @@CurrentPrincipalID = " + tr.PrincipalID + @"

							if not exists (select * from ABTemplateRights where TemplateID = @@CurrentTemplateID and PrincipalID = @@CurrentPrincipalID)
								insert into ABTemplateRights (TemplateID,PrincipalID , AccessRight) values(@@CurrentTemplateID , @@CurrentPrincipalID , @AccessRight) 

							";
                        }
                        // The cache is cleared for every sub-type visited, including those with no
                        // positive SubTemplateID.
                        SelraNia.Shared.Web.Common.Entities.EntityBaseCache<FullTemplate>.RemoveItems(sub.SubTemplateID);
                    }
                }
            }
            if (!string.IsNullOrEmpty(sql))
            {
                db.Execute(@"
declare @@CurrentTemplateID bigint =0 , @@CurrentPrincipalID bigint = 0 
						" + sql, args);
            }
            Log.ServerLog.Debug(string.Format("Execute sql to add permission subtype : {0}", sql));
        }
    }

    private void InsertSubTypeHierarchy(NPoco.Database db, SubTypeHierarchy subTypeHierarchyList, ref List<ABTemplateSubType> subTypes)
    {

        // The root node has no row of its own and only holds the top-level sub-types. A child's
        // ParentTableID is set only after its parent is inserted, because it takes the parent's
        // new ID.
        if (subTypeHierarchyList.ParentSubType != null)
        {
            db.Insert<ABTemplateSubType>(subTypeHierarchyList.ParentSubType);
            subTypes.Add(subTypeHierarchyList.ParentSubType);
        }

        foreach (SubTypeHierarchy s in subTypeHierarchyList.ChildSubTypes)
        {
            if (subTypeHierarchyList.ParentSubType != null)
            {
                s.ParentSubType.ParentTableID = subTypeHierarchyList.ParentSubType.ID;
            }
            InsertSubTypeHierarchy(db, s, ref subTypes);
        }
    }

    private bool AddSubTypeToHierarchy(FullTemplate template,
        SubType subType, int sortOrder, 
        ref SubTypeHierarchy subTypeHierarchyList)
    {
        bool isAdded = false;

        // A sub-type attaches under a node whose table name equals its ParentTableName, either
        // directly or after removing double quotes. It attaches at the root when its ParentTableID
        // is 0. Example: "\"Orders\"" matches a node named Orders.
        if ((subTypeHierarchyList.ParentSubType != null 
            && (subTypeHierarchyList.ParentSubType.TableName == subType.ParentTableName 
                || subTypeHierarchyList.ParentSubType.TableName.Replace("\"", "") == subType.ParentTableName.Replace("\"", "")))
            || (subTypeHierarchyList.ParentSubType == null && subType.ParentTableID == 0))
        {
            subTypeHierarchyList.ChildSubTypes.Add(new SubTypeHierarchy
            {
                ParentSubType = new ABTemplateSubType()
                {
                    TemplateID = template.TemplateID,
                    SubTemplateID = subType.SubTemplateID,
                    Columns = JSONHelper.ToJSON(subType.Columns),
                    SortOrder = sortOrder,
                    ViewID = subType.ViewID,
                    TableName = subType.TableName,
                    AutoInsertionViewID = subType.AutoInsertionViewID,
                    AutoInsertionDataJSON = JSONHelper.ToJSONReadOnly(subType.AutoInsertionData, true),
                    AllowChangeTemplateOnDuplicate = subType.AllowChangeTemplateOnDuplicate,
                    DisplayLastUpdateDate = subType.DisplayLastUpdateDate,
                    ParentFieldID = subType.ParentFieldId
                },
                ChildSubTypes = new List<SubTypeHierarchy>()
            });
            isAdded = true;
        } 
        else
        {
            // Searches the children depth-first and stops at the first subtree that accepts the
            // sub-type, so a sub-type is added at most once per call.
            for (int i = 0; i < subTypeHierarchyList.ChildSubTypes.Count; i++)
            {
                SubTypeHierarchy cstl = subTypeHierarchyList.ChildSubTypes[i];

                if (AddSubTypeToHierarchy(template, subType, sortOrder, ref cstl))
                {
                    isAdded = true;
                    break;
                }
            }
        }
        return isAdded;
    }
    #endregion
}
}
