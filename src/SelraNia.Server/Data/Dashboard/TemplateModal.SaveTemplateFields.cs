using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Web;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System.Security.Principal;
using System.Web.Configuration;
using System.Web.Hosting;
using Microsoft.Win32;
using SelraNia.Common.Logging;
using SelraNia.Common;
using SelraNia.Shared.Resources.Messages;
using NPoco;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using SelraNia.Server.Calculations;
using Microsoft.AspNet.SignalR;
using SelraNia.Shared.Resources;
using LogLevel = SelraNia.Common.Logging.LogLevel;
using System.Security.Claims;
using System.Data.SqlTypes;
using ICSharpCode.SharpZipLib.Core;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Server.Common.Helpers;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class TemplateModal : BaseModal
	{
		#region Private Methods

		//--------------------------------------------------------------------------------
		private void SaveTemplateFields(long delegateID, FullTemplate template, Database db, Dictionary<long, long> dic)
		{
			// dic maps incoming field IDs, where negative means not yet saved, to stored FieldIDs.
			// It is extended as each field is saved and then used to rewrite every later reference
			// to a field. Steps that read it must run after the fields they refer to are saved.
			Log.ServerLog.Debug("Entering SaveTemplateFields delegateID: " + delegateID + " TemplateID:" + template.TemplateID);

			// Defaults without a name are dropped before any are saved.
			template.FieldDefaults.RemoveAll(i => string.IsNullOrEmpty(i.Name));

			template.FieldDefaults.ForEach(i => i.Value = HtmlHelper.DecodeHtml(i.Value));

			//key := fieldID
			Dictionary<long, bool> dicIsNewField = new Dictionary<long, bool>();

			//key := fieldID
			Dictionary<long, Field> fieldsDic = new Dictionary<long, Field>();

			//key := fieldID, value := (Temp LookupValueID  and its new LookupValueID)
			Dictionary<long, Dictionary<long, long>> fieldLookupValuesDic = new Dictionary<long, Dictionary<long, long>>();

			Dictionary<long, long> calculatedFieldDic = new Dictionary<long, long>();

			Dictionary<long, List<ABCalculatedFieldsRelation>> calcFieldRelations = new Dictionary<long, List<ABCalculatedFieldsRelation>>();

			List<long> addToCalcQueueFieldID = new List<long>(); ;// docs will be calculated for requested field

			// Fields are saved in the order SortTemplateFieldsForSave returns. ParentID and a
			// recurring Extra are only remapped when the referenced field is already in dic at
			// that point.
			template.Fields = SortTemplateFieldsForSave(template.Fields);

			List<string> docFieldsNames = new List<string>();

			Dictionary<long, ABField> fields = db.Fetch<ABField>(@"
SELECT F.* 
FROM ABFields F
INNER JOIN ABTemplateFields TF on F.FieldID = TF.FieldID
WHERE TF.TemplateID = @TemplateID
", new
			{
				TemplateID = template.TemplateID
			})
			.ToDictionary(f => f.FieldID, f => f);

			template.Fields.ForEach(i =>
			{
				// change newly added field CreatedBy from templateOwner to current saved person
				if (template.TemplateID < 1)
				{
					i.CreatedBy = delegateID;
					i.CreatedByName = DashboardModal.Modal.GetPrincipal(delegateID).PrincipalName;
				}

				ABField field = null;
				long currentFieldID = i.FieldID;
				if (i.FieldID > 0 && fields.ContainsKey(i.FieldID))
				{
					field = fields[i.FieldID];
				}
				else
				{
					field = new ABField
					{
						TStamp = 0,
						CreatedOn = DateTime.Now,
						CreatedBy = delegateID,
						OwnerID = delegateID,
						DataType = i.DataType
					};
					if (i.FieldID > 0) // both users might have the field data type as recurring in a diff way, 
						// currently the recurring type is handled at the server / tools as being created matching the template definition, 
						//	but there might be a case when one users modifies the recurring from nothing to pattern and another uses from pattern to nothing 
						// the current fix in this case is simply to replace the otherwised pattern destroying user information. faulty use case. 
						field.FieldID = i.FieldID; 

					i.CreatedBy = delegateID;
				}

				// Every Number field gets a default of "0" unless one already exists (FieldID -1,
				// CustomFieldID equal to the field's ID). It is added before the field is saved,
				// so for a new field CustomFieldID holds the temporary ID.
				if (i.DataType == (int)CustomFieldTypes.Number && !template.FieldDefaults.Exists(
					fd => fd.FieldID == -1 && fd.CustomFieldID == i.FieldID))
				{
					template.FieldDefaults.Add(
						new FieldDefaults
						{
							TemplateID = template.TemplateID,
							FieldID = -1,
							LookupID = -1,
							CustomFieldID = i.FieldID,
							Name = i.Name,
							Value = "0",
							Range = null
						});
				}

				i.ParentID = dic.ContainsKey(i.ParentID) ? dic[i.ParentID] : i.ParentID;

				// The snapshot is taken before any change so that db.Update writes only the
				// columns that differ.
				Snapshot<ABField> oldField = Snapshotter.StartSnapshot(db, field);

				if (field.FieldID > 0)
				{
					// TStamp is bumped only for existing rows; new rows start at 0.
					field.TStamp++;
				}

				field.Name = i.Name;
				if (i.Description != null)
				{
					field.Description = i.Description;
				}

				// A shared field may turn private only if no other template uses it. Otherwise the
				// save fails with Template_Was_Changed.
				if (field.FieldID > 0 && field.IsPrivate == false && i.IsPrivate)
				{
					if (db.ExecuteScalar<bool>(@"
if exists( select * from ABTemplateFields where FieldID = @FieldID and TemplateID != @TemplateID)
	select CONVERT(bit, 1)
else
	select CONVERT(bit, 0)",
					new { FieldID = i.FieldID, TemplateID = template.TemplateID }))
					{
                        throw new LogicException(Errors.ErrorFieldCannotBecomePrivate + " (" + field.Name + ")", ServerErrorCodes.Template_Was_Changed);
					}
				}

				//update ABDocs fields from template
				if (i.FieldID > 0 && i.IsPrivate == false && !String.IsNullOrEmpty(i.GlobalData) && i.GlobalData != field.GlobalData)
				{
					try
					{
						GlobalDataField newGlobalDataField = JSONHelper.ToObject<GlobalDataField>(i.GlobalData);
						GlobalDataField oldGlobalDataField = String.IsNullOrEmpty(field.GlobalData) ? null : JSONHelper.ToObject<GlobalDataField>(field.GlobalData);
						// A field is queued for recalculation only when "Update" newly appears in
						// its Down or Up list compared to the stored GlobalData. Parse failures
						// are logged and the save continues.
						if ((newGlobalDataField.Down != null && newGlobalDataField.Down.Length > 0 && newGlobalDataField.Down.Contains("Update") &&
							(oldGlobalDataField == null || oldGlobalDataField.Down == null || !oldGlobalDataField.Down.Contains("Update"))) ||
							(newGlobalDataField.Up != null && newGlobalDataField.Up.Length > 0 && newGlobalDataField.Up.Contains("Update") &&
							(oldGlobalDataField == null || oldGlobalDataField.Up == null || !oldGlobalDataField.Up.Contains("Update"))))
						{
							addToCalcQueueFieldID.Add(i.FieldID);
						}
					}
					catch (Exception exc)
					{
                        Log.ServerLog.Error("SaveTemplate has failed updating all docs global fields from template " + template.TemplateID + " and fieldID: " + i.FieldID, exc);
					}
				}

				// A private field records its owning template in InheritsFrom, and a shared field
				// clears it.
				field.InheritsFrom = i.IsPrivate ? template.TemplateID : (long?)null;
				field.IsPrivate = i.IsPrivate;
				field.LookupParentID = i.ParentID;
				field.Extra = i.Extra;
				field.IsNumerator = i.IsNumerator;
				field.IsReadOnly = i.IsReadOnly;
				field.Format = i.Format;
				field.CopyUser = i.CopyUser;
				field.ForceComment = i.ForceComment;
				field.GlobalData = i.GlobalData;
				field.PropertiesJSON = ConvertFieldPropertiesToPropertiesJSON(ref i);
				field.TooltipFormat = i.TooltipFormat;
				field.GridFormat = i.GridFormat;
				// A recurring field's Extra holds another field's ID. A temporary ID is rewritten
				// to the saved one when dic has it; non-numeric Extra is left as is.
				if (field.DataType == (int)CustomFieldTypes.Recurring && (!string.IsNullOrEmpty(field.Extra)))
				{
					long extra = -1;
					if (long.TryParse(field.Extra, out extra) && dic.ContainsKey(extra))
						field.Extra = dic[extra].ToString();

				}

				// Branches on the incoming ID, not field.FieldID. A positive incoming ID is always
				// updated, even when the row was built fresh above; only zero or negative IDs are
				// inserted.
				if (currentFieldID > 0)
				{
					db.Update(field, oldField);
				}
				else
				{
					db.Insert(field);
					i.FieldID = field.FieldID;
				}

				// A field counts as new only when its incoming ID was negative. An ID of 0 is
				// inserted but not marked new, so it gets none of the new-field rights below.
				dicIsNewField[field.FieldID] = currentFieldID < 0;
				dic[currentFieldID] = field.FieldID;
				fieldsDic[field.FieldID] = i;
				fieldLookupValuesDic[field.FieldID] = new Dictionary<long, long>();
				SaveFieldLookupValues(delegateID, i, template.TemplateID, db, fieldLookupValuesDic);

				// Only fields inserted with a negative ID get their properties re-applied, after
				// their lookup values are saved.
				if (currentFieldID < 0 && !string.IsNullOrEmpty(field.PropertiesJSON))
				{
					UpdateFieldProperties(field, i, field.PropertiesJSON, template.TemplateID, dic, fieldLookupValuesDic[field.FieldID], db);
				}
			});

			Dictionary<long, ABTemplateField> templateFields = db.Fetch<ABTemplateField>("SELECT * FROM ABTemplateFields WHERE TemplateID = @TemplateID", new
			{
				TemplateID = template.TemplateID
			})
			.ToDictionary(f => f.FieldID, f => f);


			template.FieldRelations.ForEach(i =>
			{
				i.TemplateID = template.TemplateID;

				ABTemplateField templateField = null;
				bool isNew = false;
				// The stored relation is found by the incoming ID before remapping. A negative ID
				// never matches, so a new field always gets a new relation row.
				if (i.FieldID > 0 && templateFields.ContainsKey(i.FieldID))
				{
					templateField = templateFields[i.FieldID];
				}

				i.FieldID = dic.ContainsKey(i.FieldID) ? dic[i.FieldID] : i.FieldID;

				if (templateField == null)
				{
					templateField = new ABTemplateField
					{
						TemplateID = i.TemplateID,
						FieldID = i.FieldID,
					};
					isNew = true;
				}

				Snapshot<ABTemplateField> oldRelation = Snapshotter.StartSnapshot(db, templateField);

				templateField.SortIndex = i.SortIndex;
				templateField.Required = i.Required;
				templateField.Usage = i.Usage;
				templateField.Enabled = i.Enabled;
				templateField.IsKey = i.IsKey;
				templateField.IsInfluencing = i.IsInfluencing;
				templateField.IsTracked = i.IsTracked;
				templateField.IsCalculator = i.IsCalculator;
				templateField.Formula = i.Formula;

				if (!String.IsNullOrEmpty(templateField.Formula))
				{
					UpdateCalculatedFieldRelationsList(delegateID, template.TemplateID, templateField.FieldID, ref calcFieldRelations, templateField.Formula);
				}

				// For the department field, TemplateExtra of the form "CF_<id>" has its id
				// remapped through dic so it points at the saved custom field.
				if (i.FieldID == DashboardModal.Modal.DepartmentFieldID() && !string.IsNullOrEmpty(i.TemplateExtra) &&
					i.TemplateExtra.IndexOf("CF_") == 0 && long.TryParse(i.TemplateExtra.Substring("CF_".Length), out long customFieldID))
				{
					string formerDepartmentCfID = "CF_" + (dic.ContainsKey(customFieldID) ? dic[customFieldID] : customFieldID).ToString();
					i.TemplateExtra = formerDepartmentCfID;
				}

				templateField.Extra = i.TemplateExtra;
				if (!isNew)
				{
					db.Update(templateField, oldRelation);
				}
				else
				{
					db.Insert(templateField);
				}
			});

			SaveFieldDefaults(delegateID, template.TemplateID, template.FieldDefaults, db, dic, fieldsDic, fieldLookupValuesDic);

			// Each mapping is matched on template, field and influencing field. Mappings missing
			// from the incoming list are deleted after the loop.
			template.InfluencingMapping.ForEach(i =>
			{
				bool isNew = false;
				if (dic.ContainsKey(i.FieldID)) { i.FieldID = dic[i.FieldID]; }

				ABInfluencingMapping im = db.SingleOrDefault<ABInfluencingMapping>(
					"WHERE TemplateID = @TemplateID AND FieldID = @FieldID AND InfluencingFieldID = @InfluencingFieldID",
					new {
						TemplateID = template.TemplateID,
						FieldID = i.FieldID,
						InfluencingFieldID = i.InfluencingFieldID
					});

				if (im == null)
				{
					im = new ABInfluencingMapping
					{
						TemplateID = template.TemplateID,
						FieldID = i.FieldID
					};
					isNew = true;
				}

				Snapshot<ABInfluencingMapping> oldMapping = Snapshotter.StartSnapshot(db, im);

				im.TableID = i.TableID;
				im.ColumnName = i.ColumnName;
				im.InfluencingFieldID = i.InfluencingFieldID;

				if (!isNew)
				{
					db.Update(im, oldMapping);
				}
				else
				{
					db.Insert(im);
				}

				i.ID = im.ID;
			});

			List<long> IDs = template.InfluencingMapping.ConvertAll(i => i.ID);
			db.DeleteMany<ABInfluencingMapping>().Where(i => i.TemplateID == template.TemplateID && !IDs.Contains(i.ID)).Execute();

			//------------------ Client Security Start --------------------
			FieldRight[] copy = new FieldRight[template.FieldsRights.Count];
			template.FieldsRights.CopyTo(copy);
			List<FieldRight> fieldRightsCopy = copy.ToList();
			template.FieldsRights.RemoveAll(i => i.PrincipalID == 1);

			template.Fields.ForEach(i =>
			{
				// A right may still carry a temporary negative FieldID. It matches this field when
				// dic maps that ID to the field's saved ID.
				FieldRight currentFr = template.FieldsRights.Find(fr => (fr.FieldID == i.FieldID || (fr.FieldID < 0 && dic.ContainsKey(fr.FieldID) && dic[fr.FieldID] == i.FieldID)) && fr.PrincipalID == i.CreatedBy);
				if (currentFr == null && dicIsNewField.ContainsKey(i.FieldID) && dicIsNewField[i.FieldID])
				{
					template.FieldsRights.Add(new FieldRight()
					{
						FieldID = i.FieldID,
						PrincipalID = i.CreatedBy,
						PrincipalName = i.CreatedByName,
						AccessRight = (int)FieldAccessRights.Edit
					});
				}

				// && binds tighter than ||, so any private field gets Edit for the saving
				// principal. A shared field gets it only when it is new and the incoming rights
				// already gave that principal Edit.
				if (i.IsPrivate || 
					fieldRightsCopy.Find(fr => fr.FieldID == i.FieldID && fr.PrincipalID == delegateID && fr.AccessRight == (int)FieldAccessRights.Edit) != null &&
					dicIsNewField.ContainsKey(i.FieldID) && dicIsNewField[i.FieldID]
					)
				{
					template.FieldsRights.Add(new FieldRight()
					{
						FieldID = i.FieldID,
						PrincipalID = delegateID,
						AccessRight = (int)FieldAccessRights.Edit
					});
				}

				if (!i.IsPrivate)
				{
					template.FieldsRights.Add(new FieldRight()
					{
						FieldID = i.FieldID,
						PrincipalID = 1,
						AccessRight = (int)FieldAccessRights.Read
					});
				}

				if (dicIsNewField.ContainsKey(i.FieldID) && dicIsNewField[i.FieldID])
				{

					// A new field inherits template rights for principals above 1 that have no
					// right on it yet. Template Edit becomes field Read, and other access values
					// are copied unchanged.
					foreach (TemplateRight templateRight in template.TemplateRights)
					{
						if (templateRight.PrincipalID > 1 &&
							template.FieldsRights.Find(fr => (fr.FieldID == i.FieldID || (fr.FieldID < 0 && dic.ContainsKey(fr.FieldID) && dic[fr.FieldID] == i.FieldID)) && fr.PrincipalID == templateRight.PrincipalID) == null)
						{
							template.FieldsRights.Add(new FieldRight()
							{
								FieldID = i.FieldID,
								PrincipalID = templateRight.PrincipalID,
								AccessRight = templateRight.AccessRight == (int)TemplateAccessRights.Edit ? (int)FieldAccessRights.Read : templateRight.AccessRight
							});
						}
					}
				}
			});
			template.FieldsRights.ForEach(i =>
			{
				ABFieldRight fr = null;
				bool isNew = false;

				if (i.FieldID > 0)
				{
					fr = db.SingleOrDefaultById<ABFieldRight>(new
					{
						FieldID = i.FieldID < 0 ? dic[i.FieldID] : i.FieldID,
						PrincipalID = i.PrincipalID
					});
				}

				// Every right's FieldID is rewritten to the saved ID. A negative ID absent from
				// dic throws KeyNotFoundException.
				i.FieldID = i.FieldID < 0 ? dic[i.FieldID] : i.FieldID;

				if (fr == null)
				{
					fr = new ABFieldRight
					{
						FieldID = i.FieldID,
						PrincipalID = i.PrincipalID,
					};
					isNew = true;
				}

				Snapshot<ABFieldRight> frNew = Snapshotter.StartSnapshot(db, fr);

				fr.AccessRight = i.AccessRight;

				if (!isNew)
				{
					db.Update(fr, frNew);
				}
				else
				{
					db.Insert(fr);
				}
			});

			// For each field, stored rights of principals no longer in the list are deleted.
			template.Fields.ForEach(f =>
			{
				List<long> PrincipalIDs = template.FieldsRights.FindAll(i => i.FieldID == f.FieldID).ConvertAll(i => i.PrincipalID);
				db.DeleteMany<ABFieldRight>().Where(i => i.FieldID == f.FieldID && !PrincipalIDs.Contains(i.PrincipalID)).Execute();
			});

			//------------------ Client Security End --------------------

			List<long> fieldIDs = template.Fields.Select(field => field.FieldID).ToList();
			// Stored numerators are read before they are deleted so that a changed StartIndex can
			// be detected.
			Dictionary<long, ABNumerator> deletedDic = db.FetchWhere<ABNumerator>(i => fieldIDs.Contains(i.FieldID)).ToDictionary(n => n.FieldID, n => n);
			List<long> numertaorsToReset = new List<long>();

			db.DeleteMany<ABNumerator>().Where(i => fieldIDs.Contains(i.FieldID)).Execute();
			template.Numerators.ForEach(numerator =>
			{
				if (dic.ContainsKey(numerator.FieldID))
				{
					numerator.FieldID = dic[numerator.FieldID];
				}
				if (deletedDic.ContainsKey(numerator.FieldID) &&
					deletedDic[numerator.FieldID].StartIndex != numerator.StartIndex) //startIndex of the numerator was chanhged 
				{
					numertaorsToReset.Add(numerator.FieldID);
				}
			});

			db.InsertBulk(template.Numerators);

			// For a numerator whose StartIndex changed, its stored ABNumeratorValue rows are
			// deleted.
			if (numertaorsToReset.Count > 0) //DL-9062
			{
				db.DeleteMany<ABNumeratorValue>().Where(i => numertaorsToReset.Contains(i.FieldID)).Execute();
			}
			// Null leaves stored system fields untouched, while an empty list deletes them all.
			if (template.TemplateSystemFields != null)
			{
				db.DeleteWhere<ABTemplateSystemField>("TemplateID = @0", template.TemplateID);
				template.TemplateSystemFields.ForEach(tsf =>
				{
					ABTemplateSystemField newTSF = new ABTemplateSystemField
					{
						TemplateID = template.TemplateID,
						FieldName = tsf.FieldName,
						IsTracked = tsf.IsTracked
					};
					db.Insert(newTSF);
				});
			}
			// Calculated-field relations are always cleared and then rebuilt only from relations
			// that have a formula.
			db.DeleteWhere<ABCalculatedFieldsRelation>("TemplateID = @0", template.TemplateID);

			//update ABDocs fields from template
			string updateDocDateTimeString = "";
			// If a global field gained an Update flow, docs of every template that uses one of
			// those fields are queued. Otherwise, if this template has formulas, only its own docs
			// are queued.
			if (addToCalcQueueFieldID.Count > 0)
			{
				updateDocDateTimeString = @"SELECT DISTINCT TemplateID INTO #Templates FROM ABTemplateFields WHERE FieldID IN(@FieldIDs)
				SELECT DocID INTO #Docs FROM ABDocs WHERE CustomTemplateID IN(SELECT TemplateID FROM #Templates)
				IF OBJECT_ID('tempdb..#Templates') IS NOT NULL DROP TABLE #Templates";
			}

			if (calcFieldRelations.Count > 0)
			{
				foreach (long fieldID in calcFieldRelations.Keys)
				{
					db.InsertBulk(calcFieldRelations[fieldID]);
				}
				if (addToCalcQueueFieldID.Count == 0)
				{
					updateDocDateTimeString = "SELECT DocID INTO #Docs FROM ABDocs WHERE CustomTemplateID = @TemplateID";
				}
			}

			if (!String.IsNullOrEmpty(updateDocDateTimeString))
			{
				// Each doc is removed from ABCalculationsQueue before being re-added, so it
				// appears once, stamped with the current time and 0. A failure is only logged, so
				// the template save still completes.
				updateDocDateTimeString += @"
DELETE ABCalculationsQueue WHERE DocID IN (SELECT DocID FROM #Docs)
INSERT INTO ABCalculationsQueue
SELECT DocID, GETDATE(), 0 from #Docs
IF OBJECT_ID('tempdb..#Docs') IS NOT NULL DROP TABLE #Docs
";
				try
				{
					db.Execute(updateDocDateTimeString, new { TemplateID = template.TemplateID, FieldIDs = addToCalcQueueFieldID });
				}
				catch(Exception exc)
				{
                    Log.ServerLog.Error("SaveTemplate has failed updating all docs calculated fields from template " + template.TemplateID, exc);
				}
			}

			// Labels are saved last, once dic and the lookup-value maps are complete.
			SaveTemplateFieldsLabels(template, dic, fieldLookupValuesDic, db);

			Log.ServerLog.Debug("Exiting SaveTemplateFields");
		}
		#endregion
	}
}
