/*
 * Server-side data operations for a partial TemplateModal: queuing polling notifications, asking
 * exit-point modules for field values, seeding template favorites, and maintaining lookup lists.
 * SaveList copies the incoming list onto a new or reloaded ABList row and checks that the name is
 * unique and that at least one value is enabled. It then saves the row, SaveListLookupValues
 * writes each value with its position as sort order, and GetList reloads the result for the
 * feature-usage log. GetListValuesFromView merges a stored list's values with rows read from a
 * table named in ABInfluencingTables, giving new entries negative IDs. GetFieldValueForShow turns
 * stored lookup and user IDs into display text.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using NPoco;
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Shared.Web.Resources.Enums;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class TemplateModal : BaseModal
	{
		private static Dictionary<long, object> CacheTemplatesLock = new Dictionary<long, object>();

		/// <summary>
		/// Joins the users' principal IDs into a comma-separated string (IDs 5 and 9 give "5,9")
		/// and runs the stored procedure only when at least one user is given. Any exception,
		/// including one from a null users list, is logged at debug level and rethrown.
		/// </summary>
		public void AddToPollingQueue(long entityID, List<Shared.Web.Common.Entities.PrincipalItem> users, SelraNia.Common.Types.DistributionEntityTypeEnum entityType = SelraNia.Common.Types.DistributionEntityTypeEnum.CalendarMapping, SelraNia.Common.Types.DistributionEventTypeEnum eventType = SelraNia.Common.Types.DistributionEventTypeEnum.OnInsert)
		{
			try
			{
				var principalIDsL = users.ConvertAll(i => i.PrincipalID);

				var principalIDs = string.Join(",", principalIDsL);
				if (principalIDsL.Count > 0)
				{
					var q = StoredProcedures.SelraNia.DASHAddToPollingQueue(entityID, (int)entityType, (int)eventType, principalIDs);
					var db = GetDB();
					db.ExecuteAsync(q);
				}
			}
			catch (Exception ex)
			{
				Log.ServerLog.Debug(ex);
				throw;
			}
		}



		/// <summary>
		/// Loads all IFieldsEvents exit-point modules, picks the first whose Name matches
		/// exitPointName exactly, and returns the value lists it produces. If no module matches, or
		/// the module throws and the error is passed to HadleExitPointError, the caller gets an
		/// empty list rather than an exception.
		/// </summary>
		public List<List<SelraNia.Common.Entities.IDValue>> GetFieldsValuesFromExitPoint(string exitPointName, List<SelraNia.Common.Entities.IDValue> fields)
		{
			List<List<SelraNia.Common.Entities.IDValue>> res = new List<List<SelraNia.Common.Entities.IDValue>>();
			var fieldsEventsModules = SelraNia.Common.ExitPoints.ExitPointsManager.Instance.LoadModules<SelraNia.Common.ExitPoints.Fields.IFieldsEvents>().ToList();

			var exitPointModule = fieldsEventsModules.Find(i => i.Name == exitPointName);
			if (exitPointModule != null)
			{
				try
				{
					var r = exitPointModule.Instance.GetFieldsValues(fields);

					res = r.Value;
				}
				catch (Exception ex)
				{
					Logic.StandAloneLogic.HadleExitPointError(exitPointModule, ex);
				}
			}
			else
			{
				Log.ServerLog.Error("ExitPoint with name: " + exitPointName + " not exists");
			}
			return res;
		}

		/// <summary>
		/// Adds to this principal's favorites every template whose rights row gives principal 1
		/// access right 2. The left join skips templates already in the principal's favorites, so
		/// repeated calls insert no duplicates. A database passed by the caller is reused instead
		/// of opening another through GetDB.
		/// </summary>
		public void AddPublicTemplatesToFavorites(long principalID, Database db = null)
		{
			if (db == null)
				db = GetDB();

			var pPrincipalID = new { PrincipalID = principalID };

			string q = @"
	INSERT INTO ABTemplateFavorite (TemplateID, PrincipalID)
	SELECT TR.TemplateID, @PrincipalID
	FROM ABTemplateRights TR
	LEFT JOIN ABTemplateFavorite TF ON TF.TemplateID = TR.TemplateID AND TF.PrincipalID = @PrincipalID
	WHERE TR.PrincipalID = 1 AND TR.AccessRight = 2 AND TF.TemplateID IS NULL
";

			db.Execute(q, pPrincipalID);
		}

		/// <summary>
		/// For a new list (ListID 0 or less) every field comes from the incoming item. For an
		/// existing list the row is reloaded and only Enabled, Format, Name, ParentID, Extra,
		/// GridFormat and TooltipFormat are overwritten, so CreatedBy and CreatedOn keep their
		/// stored values.
		/// </summary>
		public ABListItem SaveList(int delegateID, ABListItem list)
		{
			ABList listDB = new ABList
			{
				CreatedBy = list.CreatedBy,
				CreatedOn = list.CreatedOn,
				Enabled = list.Enabled,
				Format = list.Format,
				Name = list.Name,
				ParentID = list.ParentID,
				Extra = list.Extra,
				GridFormat = list.GridFormat,
				TooltipFormat = list.TooltipFormat

			};

			Database db = GetDB();

			/// Get the existing list object for update
			/// 
			if (list.ListID > 0)
			{
				listDB.ListID = list.ListID;
				listDB = db.SingleById<ABList>(list.ListID);
				listDB.Enabled = list.Enabled;
				listDB.Format = list.Format;
				listDB.Name = list.Name;
				listDB.ParentID = list.ParentID;
				listDB.Extra = list.Extra;
				listDB.GridFormat = list.GridFormat;
				listDB.TooltipFormat = list.TooltipFormat;
			}

			/// Erorrs checking
			/// 
			if (String.IsNullOrWhiteSpace(listDB.Name))
			{
				throw new LogicException(Strings.Name + " " + Strings.IsEmpty, ServerErrorCodes.CannotSaveList);
			}

			// Another list with the same name blocks the save. The ListID filter excludes the list
			// being edited, while a new list still has its default ListID at this point.
			if (db.FetchWhere<ABList>(l => l.Name == listDB.Name && l.ListID != listDB.ListID).Count > 0)
			{
				throw new LogicException(Strings.ListNameExists, ServerErrorCodes.CannotSaveList);
			}

			// At least one enabled lookup value is required, so a list whose values are all
			// disabled is rejected just like an empty one.
			if (list.LookupValues == null || list.LookupValues.Count == 0 || list.LookupValues.Where(lv => lv.Enabled).Count() == 0)
			{
				throw new LogicException(Strings.CannotSaveEmptyList, ServerErrorCodes.CannotSaveList);
			}

			// Saving the list row first gives a new list its ListID, which SaveListLookupValues
			// uses as the owner of any new values.
			db.Save(listDB);

			SaveListLookupValues(listDB.ListID, list);

			// Reloads from the database so the usage log and the caller see the stored state,
			// including IDs given to newly inserted values.
			ABListItem item = GetList(listDB.ListID);

			PrincipalItem fromPrincipal = BusinessLogic.PrincipalInfo.GetPrincipal();

			Logic.FeatureLogic.Instance.LogFeatureUsage(FeatureCode.ADMINCONSOLE_LIST_MANAGEMENT, fromPrincipal.PrincipalID, JSONHelper.ToJSON(item));
			return item;
		}


		/// <summary>
		/// Reads the ABList row by ID and fills its values through the GetListValues stored
		/// procedure. Reading CreatedOn.Value throws InvalidOperationException for a row whose
		/// CreatedOn is null.
		/// </summary>
		private ABListItem GetList(long listID)
		{
			Database db = GetDB();

			Sql sql = StoredProcedures.SelraNia.GetListValues(listID);

			var listDB = db.SingleById<ABList>(listID);

			var list = new ABListItem
			{
				CreatedBy = listDB.CreatedBy,
				CreatedOn = listDB.CreatedOn.Value,
				Enabled = listDB.Enabled,
				Format = listDB.Format,
				ListID = listDB.ListID,
				Name = listDB.Name,
				ParentID = listDB.ParentID,
				GridFormat = listDB.GridFormat,
				TooltipFormat = listDB.TooltipFormat,
			};

			list.LookupValues = db.Fetch<LookupValue>(sql);

			return list;
		}

		/// <summary>
		/// Writes the list's values in order, using the loop index as SortOrder so the persisted
		/// order matches the list position. Values with a positive ID are loaded and updated, and
		/// all others are inserted as new rows under listID.
		/// </summary>
		private void SaveListLookupValues(long listID, ABListItem list)
		{
			Database db = GetDB();

			int i = 0;
			List<LookupValue> lookupValues = list.LookupValues;

			// When Extra is "1" the values are sorted by text with ordinal comparison before
			// numbering, so "b","A","a" becomes "A","a","b" with SortOrder 0,1,2. The sort happens
			// in place, so the caller's list is reordered as well.
			if (list.Extra == "1")
			{
				lookupValues.Sort(delegate (LookupValue i1, LookupValue i2) { return string.Compare(i1.Value, i2.Value, StringComparison.Ordinal); });

			}

			foreach (var lookupValue in lookupValues)
			{
				ABListValue lookupValueDB;
				if (lookupValue.ID > 0)
				{
					lookupValueDB = db.SingleOrDefaultById<ABListValue>(lookupValue.ID);
				}
				else
				{
					lookupValueDB = new ABListValue
					{
						TStamp = 0,
						ListID = listID,
					};
				}

				lookupValueDB.Color = lookupValue.Color;
				lookupValueDB.Enabled = lookupValue.Enabled;
				// Every save clears ExternalSourceKey, on new and existing rows alike.
				lookupValueDB.ExternalSourceKey = null;
				lookupValueDB.IsDefault = lookupValue.IsDefault;
				lookupValueDB.Lock = lookupValue.Lock;
				lookupValueDB.LookupKey = lookupValue.Key;
				lookupValueDB.LookupValue = RemoveHiddenChars(lookupValue.Value);
				lookupValueDB.OriginalValue = lookupValue.OriginalValue;
				lookupValueDB.ParentLookupID = lookupValue.ParentID;
				lookupValueDB.SortOrder = i;
				lookupValueDB.GridValue = lookupValue.GridValue;
				db.Save(lookupValueDB);

				i = i + 1;
			}
		}


		/// <summary>
		/// Sets a list's Enabled flag through an NPoco snapshot so only the changed column is
		/// written. It then clears the delegate's template cache and logs usage with the reloaded
		/// list. It returns true whenever it gets that far; any failure surfaces as an exception
		/// instead.
		/// </summary>
		public bool SetActiveList(long delegateID, long listID, bool isTrue)
		{
			Log.ServerLog.Debug("Entering SetActiveList delegateID: " + delegateID + ", listID: " + listID + ", isTrue" + isTrue.ToString());
			bool res = false;

			Database db = GetDB();

			var listDB = db.SingleOrDefaultById<ABList>(listID);
			var listSnapshot = NPoco.Snapshotter.StartSnapshot(db, listDB);
			listDB.Enabled = isTrue;
			NPoco.Snapshotter.Update(db, listDB, listSnapshot);

			RemoveFromTemplateCache(delegateID);
			res = true;
			Log.ServerLog.Debug("Exiting SetActive");
			PrincipalItem fromPrincipal = BusinessLogic.PrincipalInfo.GetPrincipal();

			ABListItem item = GetList(listID);

			Logic.FeatureLogic.Instance.LogFeatureUsage(FeatureCode.ADMINCONSOLE_LIST_MANAGEMENT, fromPrincipal.PrincipalID, JSONHelper.ToJSON(item));

			return res;
		}

		/// <summary>
		/// Only principals in the Power role get values; everyone else gets an empty list. The
		/// result starts with the stored list's values. Each table row either refreshes the value
		/// with the same key or adds a new value with ID -1, -2 and so on. Refreshing enables the
		/// value and sets Value and OriginalValue to the row text. The negative IDs mark values
		/// that are not yet saved.
		/// </summary>
		public List<LookupValue> GetListValuesFromView(long listID, long tableID, string keyColumn, string valueColumn)
		{
			var principal = BusinessLogic.PrincipalInfo.GetPrincipal();
			Log.GetLog().DebugFormat("Entering GetListValuesFromView, principalID: {0}, listID: {1}, tableID: {2}, keyColumn: {3}, valueColumn: {4}", principal.PrincipalID, listID, tableID, keyColumn, valueColumn);
			int nextNegativeID = -1;
			List<LookupValue> res = new List<LookupValue>();
			if (principal.HasRole("Power"))
			{
				#region get existing List items
				if (listID > 0)
				{
					var list = GetList(listID);
					if (list != null)
					{
						res.AddRange(list.LookupValues);
					}
				}
				#endregion get existing List items

				#region prepare existing items dictionary
				// Indexes existing values by key. Values with an empty key, and later values
				// repeating a key, are left out, so only the first value per key gets refreshed.
				var existingLookupValuesByKey = new Dictionary<string, LookupValue>();
				res.ForEach(lv =>
				{
					if (!String.IsNullOrEmpty(lv.Key) && !String.IsNullOrEmpty(lv.Key) && !existingLookupValuesByKey.ContainsKey(lv.Key))
						existingLookupValuesByKey.Add(lv.Key, lv);


				});
				#endregion prepare existing items dictionary

				#region get View items

				Database db = GetDB();
				var p = new { TableID = tableID, Key = keyColumn, Value = valueColumn };
				// Looks up the table name in ABInfluencingTables by ID, wraps the key and value
				// columns in QUOTENAME, and runs the built statement with EXEC, returning rows
				// shaped as id and text. NPoco turns @@ into a single @, so @@TableName and
				// @@Query reach SQL Server as local variables rather than parameters.
				var q = @";
DECLARE @@TableName NVARCHAR(MAX) =
(
	SELECT TOP (1) Name 
	FROM ABInfluencingTables 
	WHERE InfluencingTableID = @TableID
)
DECLARE @@Query NVARCHAR(MAX) = 'SELECT ' + QUOTENAME(@Key) + ' AS id, ' + QUOTENAME(@Value) + ' AS text FROM ' + @@TableName
EXEC(@@Query)";


				var objDB = db.Fetch<Shared.Web.Common.Entities.idText>(q, p);

				if (objDB.Count > 0)
				{
					// Keeps the first text for each non-empty id; this set later decides which
					// values still exist in the table.
					var dbValuesDic = new Dictionary<string, string>();
					objDB.ForEach(v =>
					{
						if (!String.IsNullOrEmpty(v.id) && !dbValuesDic.ContainsKey(v.id))
						{
							dbValuesDic.Add(v.id, v.text);
						}

						if (!string.IsNullOrEmpty(v.id) && existingLookupValuesByKey.ContainsKey(v.id))
						{
							var item = existingLookupValuesByKey[v.id];
							item.Enabled = true;
							item.Key = v.id;
							item.Value = item.OriginalValue = v.text;
						}
						else
						{

							var item = new LookupValue
							{
								Color = null,
								Enabled = true,
								FieldID = listID,
								ID = nextNegativeID,
								IsDefault = false,
								Key = v.id,
								Lock = false,
								OriginalValue = v.text,
								Value = v.text,

							};
							res.Add(item);
							// New values also go into the key index, so a repeated id later in the
							// rows updates this item instead of adding a second one.
							if (!String.IsNullOrEmpty(item.Key))
								existingLookupValuesByKey.Add(item.Key, item);
							nextNegativeID--;
						}

					});
					// disable exsisting items that are NOT in the DB table any more
					res.ForEach(lv =>
					{
						// Any value whose key is empty or missing from the table is disabled,
						// including stored values the table no longer holds; such values stay in
						// the result rather than being removed.
						if (String.IsNullOrEmpty(lv.Key) || !dbValuesDic.ContainsKey(lv.Key))
						{
							lv.Enabled = false;
						}
					});

				}
				else
				{
					Log.GetLog().Info("GetListValuesFromView recieved an empty db table! listID: " + listID + ", tableID: " + tableID);
					// An empty table result is treated as an error rather than disabling every
					// value.
					throw new LogicException(Strings.NoDataInView, ServerErrorCodes.NoDataInView);
				}
				#endregion get View items
			}
			else
			{
				Log.GetLog().DebugFormat("GetListValuesFromView, principal {0} is not allowed to Save lists", principal.PrincipalID);
			}
			Log.GetLog().DebugFormat("Exiting GetListValuesFromView, res: [{0}]", string.Join(",", res.Select(x => "{ ID: " + x.ID + ", Key: " + x.Key + ", Value: " + x.Value + ", Enabled: " + x.Enabled + " }")));
			return res;
		}

		/// <summary>
		/// Builds a string of [TemplateID,DefaultSubItemsRecipient] pairs for templates with a
		/// positive recipient, for example "[3,12],[7,5]". It is empty when no template qualifies,
		/// and any error is logged and also yields an empty string.
		/// </summary>
		public string GetDefaultSubItemsRecipient()
		{
			try
			{
				string res = "";
				Database db = GetDB();
				string q = @" 
SELECT T.TemplateID , T.DefaultSubItemsRecipient 
FROM ABTemplates T
WHERE T.DefaultSubItemsRecipient > 0
";
				var templatesDB = db.Fetch<ABTemplate>(q);
				if (templatesDB != null)
				{
					string op = "";
					foreach (var item in templatesDB)
					{
						res += op;
						res += "[";
						res = res + item.TemplateID.ToString() + "," + item.DefaultSubItemsRecipient;
						res += "]";
						op = ",";
					}
				}
				return res;
			}
			catch (Exception ex)
			{
				Log.ServerLog.Error("Error in get default subItems recipient from templates", ex);
				return string.Empty;
			}
		}


		/// <summary>
		/// Turns a stored field value into display text using the template's field definitions. A
		/// Lookup value maps one ID to its text. MultiLookup and User values are comma-separated
		/// IDs, and the matched texts or principal names are joined with ", ". Unknown fields,
		/// other data types and unparsable IDs are skipped, as are IDs with no match. For example,
		/// "4,x,9" with only 9 known yields just 9's text.
		/// </summary>
		public string GetFieldValueForShow(FullTemplate template, long fieldID, string value)
		{
			string res = value;
			var field = template.Fields.Find(
				f => f.FieldID == fieldID);

			if (field != null)
			{

				switch (field.DataType)
				{
					case FieldDataType.Lookup:
						long lookupID = -1;
						if (Int64.TryParse(value, out lookupID))
						{
							var lookupValue = field.LookupValues.Find(
								lv => lv.ID == lookupID);

							if (lookupValue != null)
							{
								res = lookupValue.Value;
							}
						}
						break;

					case FieldDataType.MultiLookup:
						if (!String.IsNullOrEmpty(value))
						{
							var arr = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();

							string op = "";
							foreach (var item in arr)
							{
								long multiLookupID = -1;
								if (Int64.TryParse(item, out multiLookupID))
								{
									var multiLookupValue = field.LookupValues.Find(
										lv => lv.ID == multiLookupID);

									if (multiLookupValue != null)
									{
										// The first match replaces the raw value entirely and
										// later matches are appended, so the raw text survives
										// only when nothing matches.
										res = (op.Length == 0 ? "" : res + op) + multiLookupValue.Value;
										op = ", ";
									}
								}
							}
						}
						break;

					case FieldDataType.User:
						if (!String.IsNullOrEmpty(value))
						{
							var arr = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();

							string op = "";
							foreach (var item in arr)
							{
								long userID = -1;
								if (Int64.TryParse(item, out userID))
								{
									var userPrincipal = DashboardModal.Modal.GetPrincipal(userID);

									if (userPrincipal != null)
									{
										res = (op.Length == 0 ? "" : res + op) + userPrincipal.PrincipalName;
										op = ", ";
									}
								}
							}
						}
						break;
				}
			}


			return res;
		}

	}
}
