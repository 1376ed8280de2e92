/*
 * Imports exported solution records from JSON files in a temporary folder into the database,
 * translating the IDs they carry through old-to-new maps that the caller supplies. AddViews reads
 * Views.json, rewrites the template, field and lookup IDs inside each view's serialized query and
 * columns, and inserts each view with raw SQL. It gives the passed principal a right on the new
 * view and returns a map from exported view IDs to new view IDs. AddStageView needs that map, so
 * AddViews must run first. AddStageTypes and AddFieldDefaults translate their IDs the same way,
 * and any ID missing from a map is inserted unchanged.
 */
using SelraNia.Common.Logging;
using SelraNia.Common.Utilities;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using ICSharpCode.SharpZipLib.Zip;
using NPoco;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace SelraNia.Server.AdminConsole
{
	public partial class SolutionsLogic : BaseModal
	{
		/// <summary>
		/// Links stages to views: reads StageViews.json, swaps each StageID and ViewID through the
		/// stage map and the view map returned by AddViews, then inserts each link. Nothing here
		/// catches exceptions, so a missing file or a failed insert ends the method, and links
		/// already inserted stay in the database.
		/// </summary>
		private void AddStageView(Database db, string tempFolder, Dictionary<long, long> stagesIDsDic, Dictionary<long, long> viewIDsDic)
		{
			Log.GetLog().Debug("Entering AddStageView");
			Log.GetLog().Debug("Getting stage views from file: " + tempFolder + "\\StageViews.json");
			string s = File.ReadAllText(tempFolder + "\\StageViews.json");
			Log.GetLog().Debug("stage views json: " + s);
			Log.GetLog().Debug("Parsing stage views");
			List<ABStageView> list = JSONHelper.ToObject<List<ABStageView>>(s);
			foreach (ABStageView current in list)
			{
				// An ID absent from the map passes through unchanged: with stagesIDsDic {4:52},
				// StageID 4 becomes 52 but StageID 7 is inserted as 7.
				if (stagesIDsDic.ContainsKey(current.StageID))
				{
					Log.GetLog().Debug(string.Concat(new object[]
					{
						"StageID ",
						current.StageID,
						" exists in stagesIDsDic (new value: ",
						stagesIDsDic[current.StageID],
						"), changing before insert"
					}));
					// The deserialized object is changed in place, and that same object is what
					// gets inserted below.
					current.StageID = stagesIDsDic[current.StageID];
				}
				else
				{
					Log.GetLog().Debug("StageID " + current.StageID + " doesn't exist in stagesIDsDic keeping old value for insert");
				}
				if (viewIDsDic.ContainsKey(current.ViewID))
				{
					Log.GetLog().Debug(string.Concat(new object[]
					{
						"ViewID ",
						current.ViewID,
						" exists in viewIDsDic (new value: ",
						viewIDsDic[current.ViewID],
						"), changing before insert"
					}));
					current.ViewID = viewIDsDic[current.ViewID];
				}
				else
				{
					Log.GetLog().Debug("ViewID " + current.ViewID + " doesn't exist in viewIDsDic keeping old value for insert");
				}
				Log.GetLog().Debug(string.Concat(new object[]
				{
					"Inserting stage view: { StageID: ",
					current.StageID,
					", ViewID: ",
					current.ViewID,
					"} to DB"
				}));
				db.Insert<ABStageView>(current);
				Log.GetLog().Debug(string.Concat(new object[]
				{
					"stage view: { StageID: ",
					current.StageID,
					", ViewID: ",
					current.ViewID,
					"} was added to DB"
				}));
			}
			Log.GetLog().Debug("Exiting AddStageView");
		}
		/// <summary>
		/// Inserts the views from Views.json and returns a map from each exported ViewID to its new
		/// identity value. Before each insert, the view's query JSON and columns JSON are parsed,
		/// their IDs are translated through the template, field and lookup maps, and the result is
		/// reserialized. With ignoreInactive set, only views whose Active is exactly true are
		/// imported.
		/// </summary>
		private Dictionary<long, long> AddViews(Database db, PrincipalItem principal, string tempFolder, Dictionary<long, long> templatesDic, Dictionary<long, long> fieldsDic, Dictionary<long, long> lookupValuesDic, bool ignoreInactive = false)
		{
			Log.GetLog().Debug("Entering AddViews");
			Log.GetLog().Debug("Getting views from file: " + tempFolder + "\\Views.json");
			string s = File.ReadAllText(tempFolder + "\\Views.json");
			Log.GetLog().Debug("views json: " + s);
			Log.GetLog().Debug("Parsing views");
			List<ABView> list = JSONHelper.ToObject<List<ABView>>(s);
			if (ignoreInactive)
			{
				Log.GetLog().DebugFormat("ignoreInactive is set to true, filtering views. Count before filter: {0}", new object[]
				{
					list.Count
				});
				// Active is nullable, so a view with Active null is dropped along with views whose
				// Active is false.
				list = (from x in list
				where x.Active == true
				select x).ToList<ABView>();
				Log.GetLog().DebugFormat("Count after filter: {0}", new object[]
				{
					list.Count
				});
			}
			Dictionary<long, long> dictionary = new Dictionary<long, long>();
			foreach (ABView current in list)
			{
				// CreatedBy becomes the importing principal and is passed to the insert as @1.
				// CreatedOn is not used there, because the SQL fills that column with GETDATE().
				current.CreatedBy = new long?(principal.PrincipalID);
				current.CreatedOn = new DateTime?(DateTime.Now);
				// The whole query rewrite sits in one try block, and _Query is only reassigned at
				// the end. If any step throws, for example a grouping entry whose Grouping is
				// null, the view keeps its query exactly as exported and is still inserted.
				if (!string.IsNullOrEmpty(current._Query))
				{
					try
					{
						Log.GetLog().Debug("Parsing query for view " + current.ViewID);
						QueryItem queryItem = JSONHelper.ToObject<QueryItem>(current._Query);
						// Whatever employee list the exported query held is discarded and replaced
						// with the single value -1.
						queryItem.Employees = new List<long>
						{
							-1L
						};
						Log.GetLog().Debug("Changing types in view's " + current.ViewID + " query");
						if (queryItem.Types != null)
						{
							// Builds a new list in the original order: Types [3, 9] with
							// templatesDic {3:41} becomes [41, 9].
							List<long> list2 = new List<long>();
							foreach (long current2 in queryItem.Types)
							{
								if (templatesDic.ContainsKey(current2))
								{
									Log.GetLog().Debug(string.Concat(new object[]
									{
										"TemplateID ",
										current2,
										" in types query of view ",
										current.ViewID,
										" exists in templatesDic (new value: ",
										templatesDic[current2],
										", changing before insert"
									}));
									list2.Add(templatesDic[current2]);
								}
								else
								{
									Log.GetLog().Debug(string.Concat(new object[]
									{
										"TemplateID ",
										current2,
										" in types query of view ",
										current.ViewID,
										" doesn't exist in templatesDic, keeping original value"
									}));
									list2.Add(current2);
								}
							}
							queryItem.Types = list2;
						}
						Log.GetLog().Debug("Changing sort in view's " + current.ViewID + " query");
						if (queryItem.Sort != null)
						{
							// Sort entries are strings. Numeric ones are treated as field IDs and
							// remapped, while others such as a column name are kept as they are.
							// With fieldsDic {12:80}, "12" becomes "80". An unmapped numeric entry
							// is written back from the parsed value, so "007" comes back as "7".
							List<string> list3 = new List<string>();
							foreach (string current3 in queryItem.Sort)
							{
								long fieldID;
								if (long.TryParse(current3, out fieldID))
								{
									if (fieldsDic.ContainsKey(fieldID))
									{
										Log.GetLog().Debug(string.Concat(new object[]
										{
											"FieldID ",
											fieldID,
											" in sort query of view ",
											current.ViewID,
											" exists in fieldsDic (new value: ",
											fieldsDic[fieldID],
											", changing before insert"
										}));
										list3.Add(fieldsDic[fieldID].ToString());
									}
									else
									{
										Log.GetLog().Debug(string.Concat(new object[]
										{
											"FieldID ",
											fieldID,
											" in sort query of view ",
											current.ViewID,
											" doesn't exist in fieldsDic, keeping original value"
										}));
										list3.Add(fieldID.ToString());
									}
								}
								else
								{
									Log.GetLog().Debug("The sort field: " + current3 + " is not a custom field, keeping value");
									list3.Add(current3);
								}
							}
							queryItem.Sort = list3;
						}
						Log.GetLog().Debug("Changing grouping in view's " + current.ViewID + " query");
						if (queryItem.Grouping != null)
						{
							foreach (GroupingItem current4 in queryItem.Grouping)
							{
								// The split count decides the form. With three parts, the first
								// part is kept and the other two are remapped, so "x_5_12" with
								// templates {5:50} and fields {12:120} becomes "x_50_120". With
								// two parts, both are remapped, so "5_12" becomes "50_120". Any
								// other count, including a string with no underscore, is left
								// unchanged.
								string[] array = current4.Grouping.Split(new char[]
								{
									'_'
								});
								if (array.Length == 3)
								{
									Log.GetLog().DebugFormat("grouping query of view {0} grouping by {1}", new object[]
									{
										current.ViewID,
										array[0]
									});
									current4.Grouping = array[0] + "_" + this.GetNewGroupingValue(array[1], array[2], templatesDic, fieldsDic);
								}
								else if (array.Length == 2)
								{
									Log.GetLog().DebugFormat("The grouping field: {1} in view {0} is a custom field, replace value", new object[]
									{
										current.ViewID,
										current4.Grouping
									});
									current4.Grouping = this.GetNewGroupingValue(array[0], array[1], templatesDic, fieldsDic);
								}
								else
								{
									Log.GetLog().DebugFormat("The grouping field: {1} in view {0} is not a custom field, keeping value", new object[]
									{
										current.ViewID,
										current4.Grouping
									});
								}
							}
						}
						Log.GetLog().Debug("Changing field properties in view's " + current.ViewID + " query");
						if (queryItem.FieldsProperties != null)
						{
							foreach (FieldProperties current5 in queryItem.FieldsProperties)
							{
								// Only positive FieldIDs are looked up in fieldsDic. Zero or
								// negative IDs are left as they are, and the entries are updated
								// in place.
								if (current5.FieldID > 0L)
								{
									if (fieldsDic.ContainsKey(current5.FieldID))
									{
										Log.GetLog().Debug(string.Concat(new object[]
										{
											"Field property ID ",
											current5.FieldID,
											" in field properties query of view ",
											current.ViewID,
											" exists in fieldsDic (new value: ",
											fieldsDic[current5.FieldID],
											", changing before insert"
										}));
										current5.FieldID = fieldsDic[current5.FieldID];
									}
									else
									{
										Log.GetLog().Debug(string.Concat(new object[]
										{
											"Field property ID ",
											current5.FieldID,
											" in field properties query of view ",
											current.ViewID,
											" doesn't exist in fieldsDic, keeping original value"
										}));
									}
								}
								else
								{
									Log.GetLog().Debug("The grouping field: " + current5.Name + " is not a custom field, keeping value");
								}
							}
						}
						Log.GetLog().Debug("Changing conditions in view's " + current.ViewID + " query");
						if (queryItem.Conditions != null)
						{
							// Each condition is replaced by the object SetConditionValues returns
							// for it, given all three maps, and the list keeps its original order.
							List<ConditionBase> list5 = new List<ConditionBase>();
							foreach (ConditionBase current6 in queryItem.Conditions)
							{
								list5.Add(this.SetConditionValues(current6, templatesDic, fieldsDic, lookupValuesDic));
							}
							queryItem.Conditions = list5;
						}
						Log.GetLog().Debug("Changing filters in view's " + current.ViewID + " query");
						if (queryItem.Filters != null)
						{
							// Filters go through the same ConvertColumns call, with the field map,
							// that is used for Columns below.
							queryItem.Filters = this.ConvertColumns(queryItem.Filters, fieldsDic);
						}
						// Reached only when every rewrite above succeeded, so the stored query is
						// either fully translated or the original.
						current._Query = JSONHelper.ToJSON(queryItem);
					}
					catch (Exception ex)
					{
						Log.GetLog().Debug("Error parsing query for view " + current.ViewID, ex);
					}
				}
				else
				{
					Log.GetLog().Debug("Query is empty for view " + current.ViewID);
				}
				// Columns are handled separately from the query. If parsing or conversion throws,
				// the original Columns string is kept and the view is still inserted.
				if (!string.IsNullOrEmpty(current.Columns))
				{
					try
					{
						Log.GetLog().Debug("Parsing columns for view " + current.ViewID);
						List<ColumnItem> list6 = JSONHelper.ToObject<List<ColumnItem>>(current.Columns);
						list6 = this.ConvertColumns(list6, fieldsDic);
						current.Columns = JSONHelper.ToJSON(list6);
					}
					catch (Exception ex2)
					{
						Log.GetLog().Debug("Error columns query for view " + current.ViewID, ex2);
					}
				}
				else
				{
					Log.GetLog().Debug("columns are empty for view " + current.ViewID);
				}
				Log.GetLog().Debug("Inserting view: " + current.ViewID + " to DB");
				// The exported ID is saved before the insert, because it becomes the key in the
				// returned map.
				long viewID = current.ViewID;
				// The stored name is whatever GetNewViewName returns for the exported name, not
				// necessarily the exported name itself.
				string newViewName = GetNewViewName(db, current.Name, 0);
				// Raw SQL is used so that the new identity comes back through SCOPE_IDENTITY in
				// the same batch. ViewID is not in the column list, so the database assigns a
				// fresh one.
				string text = ";INSERT INTO ABViews (Name, CreatedBy, CreatedOn, IsPublic, Active, Query, Columns, IsSolutionsOnly, IsCopyItems, CopyItemsType, Lang)\r\nVALUES (@0,@1,GETDATE(),@2,@3,@4,@5,@6,@7,@8,@9)\r\nSELECT SCOPE_IDENTITY()\r\n";
				// Nullable flags are reduced to 0 or 1, with null counting as 0. A null
				// CopyItemsType is stored as 0 and a null Lang as "{}". IsSolutionsOnly is a plain
				// bool.
				long newID = db.ExecuteScalar<long>(text, new object[]
				{
					newViewName,
					current.CreatedBy,
					(!current.IsPublic.HasValue || !current.IsPublic.Value) ? 0 : 1,
					(!current.Active.HasValue || !current.Active.Value) ? 0 : 1,
					current._Query,
					current.Columns,
					current.IsSolutionsOnly ? 1 : 0,
					(!current.IsCopyItems.HasValue || !current.IsCopyItems.Value) ? 0 : 1,
					current.CopyItemsType.HasValue ? current.CopyItemsType.Value : 0,
					(current.Lang != null) ? current.Lang : "{}"
				});
				Log.GetLog().Debug(string.Concat(new object[]
				{
					"view ",
					viewID,
					" was added to DB, new ViewID: ",
					newID
				}));
				// Dictionary.Add throws if Views.json holds two views with the same ViewID. The
				// method then ends after the second view's row has already been inserted.
				dictionary.Add(viewID, newID);
				// Each new view gets one right row, with AccessRight 1, for the principal that was
				// passed in.
				ABViewRight aBViewRight = new ABViewRight
				{
					ViewID = newID,
					AccessRight = 1,
					PrincipalID = principal.PrincipalID
				};
				Log.GetLog().Debug(string.Concat(new object[]
				{
					"Adding view right for viewID: ",
					aBViewRight.ViewID,
					" and principalID: ",
					aBViewRight.PrincipalID
				}));
				db.Insert<ABViewRight>(aBViewRight);
			}
			Log.GetLog().Debug("Exiting AddViews, viewsDic: [" + string.Join(",", from k in dictionary.Keys
			select "{" + k.ToString() + ":" + dictionary[k] + "}"));
			return dictionary;
		}
		/// <summary>
		/// Rebuilds a "template_field" pair. Each part that parses as a long goes through
		/// GetNewTemplateID or GetNewFieldID, and a part that does not parse is copied verbatim.
		/// For example, ("abc", "12") gives "abc_" followed by GetNewFieldID(12). The result always
		/// has exactly one underscore joining the two parts.
		/// </summary>
		private string GetNewGroupingValue(string templateIDStr, string fieldIDStr, Dictionary<long, long> templatesDic, Dictionary<long, long> fieldsDic)
		{
			string text = "";
			long templateID;
			if (long.TryParse(templateIDStr, out templateID))
			{
				text = text + GetNewTemplateID(templateID, templatesDic) + "_";
			}
			else
			{
				text = text + templateIDStr + "_";
			}
			long fieldID;
			if (long.TryParse(fieldIDStr, out fieldID))
			{
				text += GetNewFieldID(fieldID, fieldsDic);
			}
			else
			{
				text += fieldIDStr;
			}
			return text;
		}
		/// <summary>
		/// Imports field defaults from FieldDefaults.json. It remaps the template, field, lookup
		/// and custom field IDs, rewrites field tokens inside Value, and translates comma-separated
		/// IDs for custom fields of data type 5 or 6. The kept defaults are collected first and
		/// inserted only after every record has been processed. So if anything throws in the first
		/// loop, for example the file read or GetField, no default from the file is inserted.
		/// </summary>
		private void AddFieldDefaults(Database db, string tempFolder, Dictionary<long, long> fieldsDic, Dictionary<long, long> templatesDic, Dictionary<long, long> lookupValuesDic, Dictionary<long, long> listValuesDic, HashSet<long> fieldListSet)
		{
			Log.GetLog().Debug("Entering AddFieldDefaults");
			Log.GetLog().Debug("Getting field defaults json from file: " + tempFolder + "\\FieldDefaults.json");
			string s = File.ReadAllText(tempFolder + "\\FieldDefaults.json");
			Log.GetLog().Debug("field defaults json: " + s);
			Log.GetLog().Debug("Parsing field defaults");
			List<ABFieldsDefault> list = JSONHelper.ToObject<List<ABFieldsDefault>>(s);
			List<ABFieldsDefault> list2 = new List<ABFieldsDefault>();
			foreach (ABFieldsDefault current in list)
			{
				if (templatesDic.ContainsKey(current.TemplateID))
				{
					Log.GetLog().Debug(string.Concat(new object[]
					{
						"TemplateID ",
						current.TemplateID,
						" exists in templatesDic (new value: ",
						templatesDic[current.TemplateID],
						"), changing before insert"
					}));
					current.TemplateID = templatesDic[current.TemplateID];
				}
				else
				{
					Log.GetLog().Debug("TemplateID " + current.TemplateID + " doesn't exist in templatesDic keeping old value for insert");
				}
				if (fieldsDic.ContainsKey(current.FieldID))
				{
					Log.GetLog().Debug(string.Concat(new object[]
					{
						"FieldID ",
						current.FieldID,
						" exists in fieldsDic (new value: ",
						fieldsDic[current.FieldID],
						"), changing before insert"
					}));
					current.FieldID = fieldsDic[current.FieldID];
				}
				else
				{
					Log.GetLog().Debug("FieldID " + current.FieldID + " doesn't exist in fieldsDic keeping old value for insert");
				}
				if (lookupValuesDic.ContainsKey(current.LookupID))
				{
					Log.GetLog().Debug(string.Concat(new object[]
					{
						"LookupID ",
						current.LookupID,
						" exists in lookupValuesDic (new value: ",
						lookupValuesDic[current.LookupID],
						"), changing before insert"
					}));
					current.LookupID = lookupValuesDic[current.LookupID];
				}
				else
				{
					Log.GetLog().Debug("LookupID " + current.LookupID + " doesn't exist in lookupValuesDic keeping old value for insert");
				}
				// Holds the exported CustomFieldID. fieldListSet is checked with this value below,
				// not with the remapped one.
				long num = current.CustomFieldID;
				if (fieldsDic.ContainsKey(current.CustomFieldID))
				{
					Log.GetLog().Debug(string.Concat(new object[]
					{
						"CustomFieldID ",
						current.CustomFieldID,
						" exists in fieldsDic (new value: ",
						fieldsDic[current.CustomFieldID],
						"), changing before insert"
					}));
					current.CustomFieldID = fieldsDic[current.CustomFieldID];
				}
				else
				{
					Log.GetLog().Debug("CustomFieldID " + current.CustomFieldID + " doesn't exist in fieldsDic keeping old value for insert");
				}
				if (!string.IsNullOrEmpty(current.Value))
				{
					Log.GetLog().Debug("getting abp values from format in field default " + current.CustomFieldID);
					// Collects the field IDs found under all four token spellings (upper and lower
					// case, with and without P). The list may contain the same ID more than once.
					List<long> list3 = GetFieldIDsFromFormat(current.Value, "[ABP_", "]");
					list3.AddRange(GetFieldIDsFromFormat(current.Value, "[abp_", "]"));
					Log.GetLog().Debug("getting ab values from format in field default " + current.CustomFieldID);
					list3.AddRange(GetFieldIDsFromFormat(current.Value, "[AB_", "]"));
					list3.AddRange(GetFieldIDsFromFormat(current.Value, "[ab_", "]"));
					foreach (long current2 in list3)
					{
						if (fieldsDic.ContainsKey(current2))
						{
							long num2 = fieldsDic[current2];
							Log.GetLog().Debug(string.Concat(new object[]
							{
								"replacing fieldID: ",
								current2,
								" with: ",
								num2,
								" in value of field default ",
								current.CustomFieldID
							}));
							current.Value = current.Value.Replace("[AB_" + current2 + "]", "[AB_\u0001" + num2 + "]");
							current.Value = current.Value.Replace("[ab_" + current2 + "]", "[ab_\u0001" + num2 + "]");
							current.Value = current.Value.Replace("[ABP_" + current2 + "]", "[ABP_\u0001" + num2 + "]");
							current.Value = current.Value.Replace("[abp_" + current2 + "]", "[abp_\u0001" + num2 + "]");
						}
						else
						{
							Log.GetLog().Debug(string.Concat(new object[]
							{
								"fieldID: ",
								current2,
								" doesn't exist in fieldsDic, skipping changing value of field default ",
								current.CustomFieldID
							}));
						}
					}
					current.Value = current.Value.Replace("_\u0001", "_");
				}
				if (current.CustomFieldID > 0L)
				{
					Log.GetLog().Debug(string.Concat(new object[]
					{
						"The field default is a custom field { TemplateID: ",
						current.TemplateID,
						", CustomFieldID: ",
						current.CustomFieldID,
						"}"
					}));
					// The field is fetched by the remapped ID. If GetField returns null, this
					// default is dropped and not inserted.
					Field field = TemplateModal.Modal.GetField(current.CustomFieldID, db);
					if (field != null)
					{
						// For data types 5 and 6, the value is treated as a comma-separated list
						// of IDs and rebuilt entry by entry.
						if (field.DataType == 5 || field.DataType == 6)
						{
							Log.GetLog().Debug("The field default is a lookup custom field");
							string value = current.Value;
							string value2 = "";
							string text = "";
							if (!string.IsNullOrEmpty(value))
							{
								// Empty entries are removed, and the separator starts empty and
								// becomes "," after the first entry, so "3,,7" is rebuilt as "3,7"
								// with no leading comma. With lookupValuesDic {3:30}, "3,x,7"
								// becomes "30,x,7". long.TryParse accepts surrounding spaces, so "
								// 7" is written back as "7".
								List<string> list4 = value.Split(new string[]
								{
									","
								}, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
								foreach (string current3 in list4)
								{
									Log.GetLog().Debug("trying to parse " + current3);
									long num3;
									if (long.TryParse(current3, out num3))
									{
										Log.GetLog().Debug("Parsed lookupID: " + num3);
										// The test uses the exported field ID and gives the same
										// answer for every entry. Fields in fieldListSet are
										// translated through listValuesDic, and all others through
										// lookupValuesDic.
										if (fieldListSet.Contains(num))
										{
											Log.GetLog().Debug("LookupID " + num3 + " in the field default's value is a list value");
											if (listValuesDic.ContainsKey(num3))
											{
												Log.GetLog().Debug(string.Concat(new object[]
												{
													"LookupID ",
													num3,
													" in the field default's value exists in listValuesDic (new value: ",
													listValuesDic[num3],
													"), changing before insert"
												}));
												value2 += text + listValuesDic[num3];
											}
											else
											{
												Log.GetLog().Debug("LookupID " + current.LookupID + " in the field default's value doesn't exist in listValuesDic keeping old value for insert");
												value2 += text + num3;
											}
										}
										else if (lookupValuesDic.ContainsKey(num3))
										{
											Log.GetLog().Debug(string.Concat(new object[]
											{
												"LookupID ",
												num3,
												" in the field default's value exists in lookupValuesDic (new value: ",
												lookupValuesDic[num3],
												"), changing before insert"
											}));
											value2 += text + lookupValuesDic[num3];
										}
										else
										{
											Log.GetLog().Debug("LookupID " + current.LookupID + " in the field default's value doesn't exist in lookupValuesDic keeping old value for insert");
											value2 += text + num3;
										}
									}
									else
									{
										Log.GetLog().Debug("Error Parsing lookupID: " + num3 + ", keeping old value");
										value2 += text + current3;
									}
									text = ",";
								}
								Log.GetLog().Debug("new value for fieldDefault: " + value2);
								current.Value = value2;
							}
						}
						if (field.DataType != 7)
						{
							Log.GetLog().Debug("Adding field to newFieldDefaults");
							list2.Add(current);
						}
						else
						{
							Log.GetLog().Debug("Field default is a user field, skip adding to newFieldDefaults");
							list2.Add(current);
						}
					}
				}
				else
				{
					Log.GetLog().Debug(string.Concat(new object[]
					{
						"The field default is a system field { TemplateID: ",
						current.TemplateID,
						", Name: ",
						current.Name,
						"}"
					}));
					// System fields are those with CustomFieldID zero or below. Those named
					// exactly "TO" or "CC" are dropped, and the comparison is case-sensitive, so
					// "to" is kept.
					if (current.Name != "TO" && current.Name != "CC")
					{
						Log.GetLog().Debug("Adding field to newFieldDefaults");
						list2.Add(current);
					}
					else
					{
						Log.GetLog().Debug("Field default is a TO or CC, skip adding to newFieldDefaults");
					}
				}
			}
			foreach (ABFieldsDefault current4 in list2)
			{
				Log.GetLog().Debug(string.Concat(new object[]
				{
					"Inserting field default: { TemplateID: ",
					current4.TemplateID,
					", CustomFieldID: ",
					current4.CustomFieldID,
					", Name: ",
					current4.Name,
					"} to DB"
				}));
				db.Insert<ABFieldsDefault>(current4);
				Log.GetLog().Debug(string.Concat(new object[]
				{
					"stage type: { TemplateID: ",
					current4.TemplateID,
					", CustomFieldID: ",
					current4.CustomFieldID,
					", Name: ",
					current4.Name,
					"} was added to DB"
				}));
			}
			Log.GetLog().Debug("Exiting AddFieldDefaults");
		}
		/// <summary>
		/// Reads StageTypes.json and, for each record, swaps TemplateID through templatesDic and
		/// StageID through stagesIDsDic before inserting it. Unmapped IDs are kept unchanged. No
		/// exception is caught, so records inserted before a failure stay in the database.
		/// </summary>
		private void AddStageTypes(Database db, string tempFolder, Dictionary<long, long> stagesIDsDic, Dictionary<long, long> templatesDic)
		{
			Log.GetLog().Debug("Entering AddStageTypes");
			Log.GetLog().Debug("Getting stage types json from file: " + tempFolder + "\\StageTypes.json");
			string s = File.ReadAllText(tempFolder + "\\StageTypes.json");
			Log.GetLog().Debug("stage types json: " + s);
			Log.GetLog().Debug("Parsing stage types");
			List<ABStageType> list = JSONHelper.ToObject<List<ABStageType>>(s);
			foreach (ABStageType current in list)
			{
				// With templatesDic {2:20}, TemplateID 2 is stored as 20, while TemplateID 5 has
				// no entry and is stored as 5.
				if (templatesDic.ContainsKey(current.TemplateID))
				{
					Log.GetLog().Debug(string.Concat(new object[]
					{
						"TemplateID ",
						current.TemplateID,
						" exists in templatesDic (new value: ",
						templatesDic[current.TemplateID],
						"), changing before insert"
					}));
					current.TemplateID = templatesDic[current.TemplateID];
				}
				else
				{
					Log.GetLog().Debug("TemplateID " + current.TemplateID + " doesn't exist in templatesDic keeping old value for insert");
				}
				if (stagesIDsDic.ContainsKey(current.StageID))
				{
					Log.GetLog().Debug(string.Concat(new object[]
					{
						"StageID ",
						current.StageID,
						" exists in stagesIDsDic (new value: ",
						stagesIDsDic[current.StageID],
						"), changing before insert"
					}));
					current.StageID = stagesIDsDic[current.StageID];
				}
				else
				{
					Log.GetLog().Debug("StageID " + current.StageID + " doesn't exist in stagesIDsDic keeping old value for insert");
				}
				Log.GetLog().Debug(string.Concat(new object[]
				{
					"Inserting stage types: { TemplateID: ",
					current.TemplateID,
					", StageID: ",
					current.StageID,
					"} to DB"
				}));
				db.Insert<ABStageType>(current);
				Log.GetLog().Debug(string.Concat(new object[]
				{
					"stage type: { TemplateID: ",
					current.TemplateID,
					", StageID: ",
					current.StageID,
					"} was added to DB"
				}));
			}
			Log.GetLog().Debug("Exiting AddStageTypes");
		}
	}
}
