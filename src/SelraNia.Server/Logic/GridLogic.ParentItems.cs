/*
 * Builds the SQL pieces and column lists behind a grid of parent items. GetSqlStringForParentItems
 * handles one system field per call. It appends a select expression to valueSql, the matching
 * column name to pivotString and any joins it needs to joinSql, and uses joinedTables so that
 * repeated calls emit each join only once. The generated SQL expects the surrounding query to
 * supply the alias PI, a #DelegateIDs temp table and the parameters @PrincipalID and @UseDateTime.
 * GetColumnsListFromView merges grouping columns (through AddGroupingColumnToColumns) and filter
 * columns into a view's columns, and AddRequiredFields separately returns the Subject, TO and
 * required template columns a list still lacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Words;
using SelraNia.Common.Entities;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Users;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities.Templates;
using NPoco;
using System.Data.SqlClient;
using System.Data;
using System.IO.Compression;
using Aspose.Pdf;
using Aspose.Words.Reporting;

namespace SelraNia.Server.Logic
{
    public partial class GridLogic : SelraNia.Server.Data.Dashboard.BaseModal
    {
		/// <summary>
		/// Callers invoke this once per requested field, passing the same accumulators each time.
		/// The order of calls decides the order of the select expressions, pivot names and joins.
		/// Each pivot name must equal the alias written into valueSql so the pivot can find the
		/// column.
		/// </summary>
		private void GetSqlStringForParentItems(
			string systemField,
			ref Dictionary<string, bool> joinedTables,
			ref string valueSql,
			ref string joinSql,
			ref string pivotString,
			string pivotDelimiter,
		    string archiveDatabaseName)
		{
			// A field name not listed here falls through without touching any accumulator, so that
			// column is silently absent from the query.
			switch (systemField)
			{
				// DocID and Subject are read straight from PI and need no join.
				case "DocID":
					valueSql += @"
        ,CAST(PI.DocID AS NVARCHAR(MAX)) AS DocIDValue";

					pivotString += pivotDelimiter + "DocIDValue";

					break;
                case "Subject":
                    valueSql += @"
        ,CAST(PI.Subject AS NVARCHAR(MAX)) AS Subject";

					pivotString += pivotDelimiter + "Subject";

					break;
				case "Priority":
					valueSql += @"
        ,CAST(D.Priority AS NVARCHAR(MAX)) AS Priority";

					pivotString += pivotDelimiter + "Priority";

					// Every case that reads alias D checks the shared "ABDocs" key. D is therefore
					// joined exactly once, however many document-based fields are requested.
					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					break;
                case "ItemStatus":
                    valueSql += @"
        ,CAST(dbo.GetGridStatus(D.Status) AS NVARCHAR(MAX)) AS ItemStatus";

                    pivotString += pivotDelimiter + "ItemStatus";

                    if (!joinedTables.ContainsKey("ABDocs"))
                    {
                        joinedTables.Add("ABDocs", true);

                        joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
                    }

                    break;
                // When the delegate's access right is 1 or 2, the per-principal UserStatus is
                // shown; otherwise the document-wide status is shown. Both go through
                // dbo.GetGridStatus.
                case "Status":
                    valueSql += @"
        ,CAST(dbo.GetGridStatus(CASE WHEN DR.AccessRight IN (1,2) THEN DP.UserStatus ELSE D.Status END) AS NVARCHAR(MAX)) AS Status";

                    pivotString += pivotDelimiter + "Status";

					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					// The "ABDocPrincipals" key is shared by several cases, so whichever case runs
					// first decides the exact DP join text. DP is limited to principals in
					// #DelegateIDs, so a parent item matched by several delegate rows yields one
					// row per match.
					if (!joinedTables.ContainsKey("ABDocPrincipals"))
					{
						joinedTables.Add("ABDocPrincipals", true);

						joinSql += @"
        LEFT JOIN ABDocPrincipals DP ON DP.DocID = PI.DocID AND DP.PrincipalID  IN
	    (
		    SELECT ID FROM #DelegateIDs
	    )";
					}

					if (!joinedTables.ContainsKey("ABDocRights"))
					{
						joinedTables.Add("ABDocRights", true);

						// This join reads DP.PrincipalID, so it must come after the DP join. The
						// order of the three blocks in this case guarantees that.
						joinSql += @"
        LEFT JOIN V_ABDocRights DR ON DR.DocID = D.DocID AND DR.PrincipalID = DP.PrincipalID";
					}

					break;
				case "DocType":
					valueSql += @"
        ,CAST(D.DocType AS NVARCHAR(MAX)) AS DocType";

					pivotString += pivotDelimiter + "DocType";

					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					break;
				case "From":
					valueSql += @"
        ,CAST(PFrom.PrincipalName AS NVARCHAR(MAX)) AS [From]";

					// FROM is a SQL keyword, so the alias needs brackets in both the select list
					// and the pivot list.
					pivotString += pivotDelimiter + "[From]";

					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					// From and CreatedByDelegate each join ABPrincipals under a distinct alias and
					// dictionary key, so both can appear in one query. Because the joins are
					// INNER, items with no matching principal row drop out.
					if (!joinedTables.ContainsKey("ABPrincipalsFrom"))
					{
						joinedTables.Add("ABPrincipalsFrom", true);

						joinSql += @"
	    INNER JOIN ABPrincipals (NOLOCK) PFrom ON PFrom.PrincipalID = D.FromUser";
					}

					break;
				case "CreatedByDelegate":
					valueSql += @"
        ,CAST(PCreatedByDelegate.PrincipalName AS NVARCHAR(MAX)) AS CreatedByDelegate";

					pivotString += pivotDelimiter + "CreatedByDelegate";

					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					if (!joinedTables.ContainsKey("ABPrincipalsCreatedByDelegate"))
					{
						joinedTables.Add("ABPrincipalsCreatedByDelegate", true);

						joinSql += @"
        INNER JOIN ABPrincipals (NOLOCK) PCreatedByDelegate ON PCreatedByDelegate.PrincipalID = D.CreatedByDelegate";
					}

					break;
				case "Description":
					valueSql += @"
        ,CAST(D.DescriptionText AS NVARCHAR(MAX)) AS Description";

					pivotString += pivotDelimiter + "Description";

					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					break;
				case "TO":
				case "CC":
					// TO and CC share one expression that differs only in the second argument: 2
					// for TO, 3 for CC. archiveDatabaseName is concatenated directly before
					// "dbo.", so a non-empty value must include its own trailing dot. For example,
					// "Arch." gives Arch.dbo.GetUserNames.
					valueSql += @"
        ,CAST(" + archiveDatabaseName + @"dbo.GetUserNames(PI.DocID, " + (systemField == "TO" ? 2 : 3) + ") AS NVARCHAR(MAX)) AS [" + systemField + "]";

					pivotString += pivotDelimiter + "[" + systemField + "]";

					break;
				case "StatusDate":
					// CONVERT style 120 renders the date as yyyy-mm-dd hh:mi:ss text. Because
					// every value is text, date columns can sit beside the other NVARCHAR(MAX)
					// columns.
					valueSql += @"
        ,CONVERT(NVARCHAR(MAX), DP.StatusDate, 120) COLLATE DATABASE_DEFAULT AS StatusDate";

					pivotString += pivotDelimiter + "StatusDate";

					if (!joinedTables.ContainsKey("ABDocPrincipals"))
					{
						joinedTables.Add("ABDocPrincipals", true);

						joinSql += @"
        LEFT JOIN ABDocPrincipals (NOLOCK) DP ON DP.DocID = PI.DocID AND DP.PrincipalID  IN
	    (
		    SELECT ID FROM #DelegateIDs
	    )";
					}

					break;
				// Both field names produce the same FolderName column.
				case "FolderName":
				case "Folder":
					valueSql += @"
        ,CAST(F.Name AS NVARCHAR(MAX)) AS FolderName";

					pivotString += pivotDelimiter + "FolderName";

					if (!joinedTables.ContainsKey("ABDocPrincipals"))
					{
						joinedTables.Add("ABDocPrincipals", true);

						joinSql += @"
        LEFT JOIN ABDocPrincipals (NOLOCK) DP ON DP.DocID = PI.DocID AND DP.PrincipalID  IN
	    (
		    SELECT ID FROM #DelegateIDs
	    )";

					}

					// F is reached through DP.FolderID, so the DP join is ensured first. With LEFT
					// JOINs, a missing DP row leaves the folder name null rather than dropping the
					// item.
					if (!joinedTables.ContainsKey("ABFolders"))
					{
						joinedTables.Add("ABFolders", true);

						joinSql += @"
        LEFT JOIN ABFolders (NOLOCK) F ON F.FolderID = DP.FolderID";
					}

					break;
				case "ParentFolderName":
					valueSql += @"
        ,CAST(PF.Name AS NVARCHAR(MAX)) AS ParentFolderName";

					pivotString += pivotDelimiter + "ParentFolderName";

					if (!joinedTables.ContainsKey("ABDocPrincipals"))
					{
						joinedTables.Add("ABDocPrincipals", true);

						joinSql += @"
        LEFT JOIN ABDocPrincipals (NOLOCK) DP ON DP.DocID = PI.DocID AND DP.PrincipalID IN
	    (
		    SELECT ID FROM #DelegateIDs
	    )";

					}

					if (!joinedTables.ContainsKey("ABFolders"))
					{
						joinedTables.Add("ABFolders", true);

						joinSql += @"
        LEFT JOIN ABFolders (NOLOCK) F ON F.FolderID = DP.FolderID";
					}

					// The parent folder is a second ABFolders alias chained from F.ParentFolderID,
					// so this case ensures DP and F before adding PF.
					if (!joinedTables.ContainsKey("ABFoldersParent"))
					{
						joinedTables.Add("ABFoldersParent", true);

						joinSql += @"
        LEFT JOIN ABFolders (NOLOCK) PF ON PF.FolderID = F.ParentFolderID";
					}

					break;
				case "ScheduledTo":
					// A scalar subquery rather than a join. It keeps only settings whose UserID
					// and AccountID both equal @PrincipalID. It must return at most one row per
					// item, or SQL Server raises an error.
					valueSql += @"
        ,CONVERT(NVARCHAR(MAX), (SELECT DS.ScheduledTo FROM ABDocSettings (NOLOCK) DS WHERE DS.DocID = PI.DocID AND DS.UserID = DS.AccountID AND DS.AccountID = @PrincipalID), 120) COLLATE DATABASE_DEFAULT AS ScheduledTo";

					pivotString += pivotDelimiter + "ScheduledTo";

					break;
				case "CreatedOn":
					valueSql += @"
        ,CONVERT(NVARCHAR(MAX), D.CreatedOn, 120) COLLATE DATABASE_DEFAULT AS CreatedOn";

					pivotString += pivotDelimiter + "CreatedOn";

					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					break;
				case "StartDate":
					valueSql += @"
        ,CONVERT(NVARCHAR(MAX), D.StartDate, 120) COLLATE DATABASE_DEFAULT AS StartDate";

					pivotString += pivotDelimiter + "StartDate";

					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					break;
				// Only ABTasks is joined here, so items with no task row get a null value.
				case "OriginalDueDate":
					valueSql += @"
        ,CONVERT(NVARCHAR(MAX), T.OriginalDueDate, 120) COLLATE DATABASE_DEFAULT AS OriginalDueDate";

					pivotString += pivotDelimiter + "OriginalDueDate";

					if (!joinedTables.ContainsKey("ABTasks"))
					{
						joinedTables.Add("ABTasks", true);

						joinSql += @"
        LEFT JOIN ABTasks T ON T.DocID = PI.DocID";
					}

					break;
				case "DueDate":
					// For DocType 1 the task's due date is used, and for every other type the
					// meeting's due date. Both tables are left-joined so that either may be
					// missing.
					valueSql += @"
        ,CONVERT(NVARCHAR(MAX), CASE WHEN D.DocType = 1 THEN T.DueDate ELSE M.DueDate END, 120) COLLATE DATABASE_DEFAULT AS DueDate";

					pivotString += pivotDelimiter + "DueDate";

					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					if (!joinedTables.ContainsKey("ABTasks"))
					{
						joinedTables.Add("ABTasks", true);

						joinSql += @"
        LEFT JOIN ABTasks T ON T.DocID = PI.DocID";
					}

					if (!joinedTables.ContainsKey("ABMeetings"))
					{
						joinedTables.Add("ABMeetings", true);

						joinSql += @"
        LEFT JOIN ABMeetings M ON M.DocID = PI.DocID";
					}

					break;
				case "EndDate":
					valueSql += @"
        ,CONVERT(NVARCHAR(MAX), DPEnd.StatusDate, 120) COLLATE DATABASE_DEFAULT AS EndDate";

					pivotString += pivotDelimiter + "EndDate";

					// A separate alias, DPEnd, filtered to UserStatus 8 or 19. This lets EndDate
					// coexist with the general DP join without changing which rows DP matches.
					if (!joinedTables.ContainsKey("ABDocPrincipalsEnd"))
					{
						joinedTables.Add("ABDocPrincipalsEnd", true);

						joinSql += @"
        LEFT JOIN ABDocPrincipals DPEnd ON DPEnd.DocID = PI.DocID AND DPEnd.PrincipalID IN
	    (
		    SELECT ID FROM #DelegateIDs
	    )
        AND DPEnd.UserStatus IN (8,19)";
					}

					break;
				case "PublishedDate":
					valueSql += @"
        ,CONVERT(NVARCHAR(MAX), D.PublishedDate, 120) COLLATE DATABASE_DEFAULT AS PublishedDate";

					pivotString += pivotDelimiter + "PublishedDate";

					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					break;
                case "ModifiedOn":
                    valueSql += @"
        ,CONVERT(NVARCHAR(MAX), D.ModifiedOn, 120) COLLATE DATABASE_DEFAULT AS ModifiedOn";

                    pivotString += pivotDelimiter + "ModifiedOn";

                    if (!joinedTables.ContainsKey("ABDocs"))
                    {
                        joinedTables.Add("ABDocs", true);

                        joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
                    }

                    break;
                case "AppearsIn":
					valueSql += @"
        ,CAST(dbo.GetParentItems(PI.DocID) AS NVARCHAR(MAX)) AS AppearsIn";

					pivotString += pivotDelimiter + "AppearsIn";

					break;
				case "PerformingDelegate":
					// This field adds two columns at once. The pivot string gets a delimiter only
					// before the first name, and the two names are joined by a literal comma.
					valueSql += @"
                    ,dbo.GetDocPerformingDelegateName(PI.DocID) AS PerformingDelegate
                    ,CAST(dbo.GetUserIDS(PI.DocID, 2) AS NVARCHAR(MAX)) AS [TOIds]";

					pivotString += pivotDelimiter + "PerformingDelegate, TOIds";

					break;
				case "ActualWorkDuration":
					// When no delegate row exists, the document-level duration is used; otherwise
					// the delegate's own duration. Unless @UseDateTime is 'true' or 'True', the
					// value is divided by 24 and rounded to two decimals. Null values pass through
					// unchanged.
					valueSql += @"
        ,CASE 
            WHEN DP.PrincipalID IS NULL THEN CAST(
                CASE 
                    WHEN D.ActualWorkDuration IS NULL OR @UseDateTime = 'true' OR @UseDateTime = 'True' THEN D.ActualWorkDuration 
                    ELSE ROUND(D.ActualWorkDuration / 24, 2)
				END AS NVARCHAR(MAX)) 
            ELSE CAST(
                CASE 
                    WHEN DP.ActualWorkDuration IS NULL OR @UseDateTime = 'true' OR @UseDateTime = 'True' THEN DP.ActualWorkDuration 
                    ELSE ROUND(DP.ActualWorkDuration / 24, 2)
				END AS NVARCHAR(MAX)) 
        END AS ActualWorkDuration";

					pivotString += pivotDelimiter + "ActualWorkDuration";

					if (!joinedTables.ContainsKey("ABDocs"))
					{
						joinedTables.Add("ABDocs", true);

						joinSql += @"
        INNER JOIN ABDocs D ON D.DocID = PI.DocID";
					}

					if (!joinedTables.ContainsKey("ABDocPrincipals"))
					{
						joinedTables.Add("ABDocPrincipals", true);

						// This variant joins on D.DocID rather than PI.DocID. The INNER ABDocs
						// join makes the two equal, but it requires D to be joined first, as the
						// preceding block ensures.
						joinSql += @"
        LEFT JOIN ABDocPrincipals (NOLOCK) DP ON DP.DocID = D.DocID AND DP.PrincipalID IN
	    (
		    SELECT ID FROM #DelegateIDs
	    )";

					}

					break;
				case "UserActualWorkDuration":
					// The per-user duration and the @UseDateTime handling are left entirely to the
					// database function, so no joins are needed.
					valueSql += @"
					, dbo.GetUserActualWorkDuration(PI.DocID, @UseDateTime) AS UserActualWorkDuration";

					pivotString += pivotDelimiter + "UserActualWorkDuration";

					break;
			}

		}

		/// <summary>
		/// Starts from viewItem.Columns itself, not a copy, so the grouping and filter columns
		/// added here also end up in the view's own list.
		/// </summary>
		private List<ColumnItem> GetColumnsListFromView(SelraNia.Shared.Web.Common.Entities.Views.ViewItem viewItem)
		{
			List<ColumnItem> columns = viewItem.Columns;
			// The second grouping level is considered only when the first is present and not a
			// "NoGrouping" value.
			if (viewItem.Query != null && viewItem.Query.Grouping != null	&& viewItem.Query.Grouping.Count > 0
                && viewItem.Query.Grouping[0] != null && !viewItem.Query.Grouping[0].Grouping.Contains("NoGrouping"))
            {
                columns = AddGroupingColumnToColumns(columns, viewItem.Query.Grouping[0]);

                if(viewItem.Query.Grouping.Count > 1 && viewItem.Query.Grouping[1] != null && !viewItem.Query.Grouping[1].Grouping.Contains("NoGrouping"))
                {
                    columns = AddGroupingColumnToColumns(columns, viewItem.Query.Grouping[1]);
                }
            }

			// Maps a dedupe key to its column. Only system-field columns from the merged list are
			// registered here, so filters are checked against those alone.
			Dictionary<string, ColumnItem> currentFields = new Dictionary<string, ColumnItem>();

			foreach (ColumnItem column in columns)
			{
				// A column with FieldID -1 is keyed by its name, for example "Subject". Any other
				// column is keyed by its id as text, for example "42".
				string key = column.FieldID == -1 ? column.Name : column.FieldID.ToString();
				if (column.Type == ColumnEnum.SystemField && !currentFields.ContainsKey(key))
				{
					currentFields.Add(key, column);
				}
				
			}

			// Filter columns whose key is not yet known are appended, and their keys are
			// registered so a repeated filter is added only once.
			if (viewItem.Query != null && viewItem.Query.Filters != null && viewItem.Query.Filters.Count > 0)
			{
				foreach(ColumnItem column in viewItem.Query.Filters)
				{
					string key = column.FieldID == -1 ? column.Name : column.FieldID.ToString();
					if(!currentFields.ContainsKey(key))
					{
						columns.Add(column);
						currentFields.Add(key, column);
					}

				}
			}

			return columns;
		}

        /// <summary>
        /// Turns a grouping string into a column and adds it to the given list, which is also
        /// returned, unless an equal column is already there.
        /// </summary>
        public List<ColumnItem> AddGroupingColumnToColumns(List<ColumnItem> columns, GroupingItem groupBy)
        {
            ColumnItem col = new ColumnItem();
            string fieldIDStr = string.Empty;
            if (groupBy.Grouping.StartsWith("ParentItem_"))
            {
                col.Type = ColumnEnum.ParentItem;
                fieldIDStr = groupBy.Grouping.Substring("ParentItem_".Length);
            }
            else
            {
                col.Type = ColumnEnum.SystemField;
                fieldIDStr = groupBy.Grouping;
            }

            // For example, "ParentItem_Field_42" becomes "Field_42", which splits into two parts.
            // 42 parses, so the cached field supplies the name and data type. If parsing fails or
            // the field is not cached, the column keeps its default id and name.
            if (fieldIDStr.Contains("_"))
            {   
                List<string> strs = fieldIDStr.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (strs.Count == 2)
                {
                    long fieldID = 0;
                    if (long.TryParse(strs[1], out fieldID))
                    {
                        SelraNia.Common.Entities.Field field = FieldCache.GetField(fieldID);
                        if (field != null)
                        {
                            col.FieldID = fieldID;
                            col.Name = field.Name;
                            col.DataType = (int)field.DataType;
                        }
                    }
                }
            }
            else
            {
                // The name is the full grouping string, including any "ParentItem_" prefix.
                col.FieldID = -1;
                col.Name = groupBy.Grouping;
            }

            // A column counts as a duplicate only if type, field id and name all match.
            List<ColumnItem> result = columns.Where(column => column.Type == col.Type && column.FieldID == col.FieldID && column.Name == col.Name).ToList();
            if (result.Count == 0)
            {
                columns.Add(col);
            }
            return columns;
        }

        /// <summary>
        /// Returns only the missing columns, not the merged list; the caller has to combine them
        /// with the original columns.
        /// </summary>
        public List<ColumnItem> AddRequiredFields(long delegateID, List<ColumnItem> columns, List<long> types, bool ignorePermisson = false)
		{
			List<ColumnItem> requiredColumns = new List<ColumnItem>();

			try
			{
				// Subject and TO are detected by name alone. Each is added as a system column with
				// id -1 when absent.
				if(columns.Find(i => i.Name == "Subject") == null)
				{
					string name = "Subject";
					ColumnItem subjectColumn = new ColumnItem(-1, name, (int)DataTypeEnum.Text, 0);
					requiredColumns.Add(subjectColumn);
				}

				if (columns.Find(i => i.Name == "TO") == null)
				{
					string name = "TO";
					ColumnItem toColumn = new ColumnItem(-1, name, 7, 0);
					requiredColumns.Add(toColumn);
				}

				// Ids already present, excluding -1, keep required template fields from being
				// added twice.
				List<long> fieldIds = columns.Select(c => c.FieldID).Where(c => c > -1).ToList();

				List<long> newFieldIDs = new List<long>();

				SelraNia.Shared.Web.Common.Entities.Templates.TemplatesFields templates = null;
				// With ignorePermisson set, templates are read as principal 1 in the Admin role,
				// not as the delegate.
				if (ignorePermisson)
				{
					PrincipalItem pri = new PrincipalItem()
                    {
                        PrincipalID = 1,
                        Role = UserRoleEnum.Admin.ToString()
                    };

                    templates = TemplateModal.Modal.GetTemplates(pri, 1, false, false);
				}
				else
				{
					templates = TemplateModal.Modal.GetTemplates(delegateID, false, true);
				}
				
				// An empty types list means required fields from every template count. Otherwise
				// only templates whose id appears in types count.
				bool allTypes = types.Count == 0;

				if (templates != null && templates.FieldRelations != null)
				{
					templates.FieldRelations.ForEach(i =>
					{
						// Fields marked required but with Hidden usage are skipped. newFieldIDs
						// stops a field required by several templates from being added more than
						// once.
						if (i.Required && i.Usage != (int)TemplateFieldUsageEnum.Hidden)
						{
							if (allTypes || types.IndexOf(i.TemplateID) > -1)
							{
								if (fieldIds.IndexOf(i.FieldID) == -1 && newFieldIDs.IndexOf(i.FieldID) == -1)
								{
									newFieldIDs.Add(i.FieldID);
								}
							}
						}
					});
				}

				// One database handle is reused for every field lookup. Ids whose field is not
				// found are skipped.
				NPoco.Database db = SelraNia.Server.Data.Dashboard.WebModal.Modal.GetDB(false);
				newFieldIDs.ForEach(f =>
				{
					SelraNia.Shared.Web.Common.Entities.Templates.Field field =  TemplateModal.Modal.GetField(f, db);
					if (field != null)
					{
						requiredColumns.Add(new ColumnItem(f, field.Name, field.DataType, 0));
					}
				});
			}
			catch (Exception ex)
			{
                // Any failure is logged and swallowed. The caller then gets whatever columns were
                // collected before the exception, possibly none.
                Log.Error("AddRequiredFields failed!!", ex);
			}

			return requiredColumns;
		}
    }
}
