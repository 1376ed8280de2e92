/*
 * Saves a template's field defaults, lookup values, field display formats and attachment links.
 * SaveFieldDefaults and SaveFieldLookupValues either run on their own with a fresh database
 * connection, or run inside a larger save: there the caller passes the shared Database and
 * dictionaries that map the IDs sent by the client to the IDs the database assigned.
 * SaveFieldLookupValues fills the lookup-ID map as it inserts. SaveFieldDefaults then reads that
 * map to rewrite negative lookup IDs. Defaults and attachment links are replaced as a whole set:
 * the old rows are deleted and the new set is inserted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Linq.Expressions;
using System.Threading;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Helpers;
using Microsoft.AspNet.SignalR;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using NPoco;
using SelraNia.Server.Logic;
using SelraNia.Server.Calculations;


using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using Template=SelraNia.Shared.Web.Common.Entities.Templates.Template;


namespace SelraNia.Server.Data.Dashboard
{
	public partial class TemplateModal : BaseModal
	{
		/// <summary>
		/// Each incoming default has its IDs remapped and its value normalized, then it is
		/// filtered. The template's ABFieldsDefaults rows are then replaced by this list, and the
		/// template's TStamp is raised by one.
		/// </summary>
		public void SaveFieldDefaults(long delegateID, long templateID, List<FieldDefaults> fieldDefaults, Database db = null, Dictionary<long, long> dic = null, Dictionary<long, SelraNia.Shared.Web.Common.Entities.Templates.Field> fieldsDic = null, Dictionary<long, Dictionary<long, long>> fieldLookupValuesDic = null)
		{
			Log.GetLog().DebugFormat("Entering SaveFieldDefaults, DelegateID: {0}, TemplateID: {1}", delegateID, templateID);

			// Without a caller's db, the ID maps start empty, so no remapping happens; fieldsDic
			// is loaded from the template only if the caller did not pass it.
			if (db == null)
			{
				db = GetDB(false);
				dic = new Dictionary<long, long>();
				fieldLookupValuesDic = new Dictionary<long, Dictionary<long, long>>();
				if (fieldsDic == null)
				{
					var template2 = TemplateModal.Modal.GetTemplate(delegateID, templateID, false);
					fieldsDic = new Dictionary<long, SelraNia.Shared.Web.Common.Entities.Templates.Field>();
					template2.Fields.ForEach(i => { fieldsDic[i.FieldID] = i; });
				}
			}
			// TO, CC and Delegate hold user lists; together with Subject, Description and Duration
			// they are the named system defaults.
			var systemDefaultsNamesUserFields = new List<string>(){ "TO", "CC","Delegate" };
			var systemDefaultsNames = new List<string>(systemDefaultsNamesUserFields){ "Subject", "Description","Duration" };

			var fieldsDefaults = new List<ABFieldsDefault>();
			fieldDefaults.ForEach(i =>
			{
				i.TemplateID = templateID;
				// System defaults keep their CustomFieldID as sent; only custom-field IDs go
				// through the client-to-database map.
				if (dic.ContainsKey(i.CustomFieldID) && !systemDefaultsNames.Contains(i.Name))
				{
					i.CustomFieldID = dic[i.CustomFieldID];
				}

				// A FieldID of -1 means no field and is never remapped.
				if (i.FieldID != -1 && dic.ContainsKey(i.FieldID))
				{
					i.FieldID = dic[i.FieldID];
				}

				var fieldsDefault = new ABFieldsDefault()
				{
					TemplateID = templateID,
					FieldID = i.FieldID,
					LookupID = i.LookupID,
					CustomFieldID = i.CustomFieldID,
					Name = i.Name,
					Value = i.Value,
					Range = i.Range
				};

				// A negative LookupID is an ID the client created, resolved through the map of the
				// field named by FieldID.
				if (fieldsDefault.LookupID < 0 && fieldLookupValuesDic.ContainsKey(fieldsDefault.FieldID)
				                               && fieldLookupValuesDic[fieldsDefault.FieldID].ContainsKey(fieldsDefault.LookupID))
				{
					fieldsDefault.LookupID = fieldLookupValuesDic[fieldsDefault.FieldID][fieldsDefault.LookupID];
				}



				// For user-list values, each comma entry of the form "a|b" keeps only the part
				// after the pipe, and other entries are kept whole; for example "x|y,z" becomes
				// "y,z", and an entry with two pipes keeps its first part.
				if ((fieldsDic.ContainsKey(fieldsDefault.CustomFieldID) && fieldsDic[fieldsDefault.CustomFieldID].DataType == 7)
					||
				    (systemDefaultsNamesUserFields.Contains(fieldsDefault.Name) && fieldsDefault.CustomFieldID == -1))
				{
					var users = fieldsDefault.Value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
					var usersNames = "";
					var delimeter = "";
					users.ForEach(val =>
					{
						var data = val.Split(new string[1] { "|" }, StringSplitOptions.None);
						if (data.Length == 2)
							usersNames += delimeter + data[1];
						else
							usersNames += delimeter + data[0];

						delimeter = ",";
					});
					fieldsDefault.Value = usersNames;
				}

				if (fieldsDic.ContainsKey(fieldsDefault.CustomFieldID))
				{
					// For data types 5 and 6 the value is a comma list of lookup IDs; text that
					// does not parse becomes 0, and negative IDs are remapped, so "-3,12" with -3
					// mapped to 40 gives "40,12".
					if (fieldsDic[fieldsDefault.CustomFieldID].DataType == 5 || fieldsDic[fieldsDefault.CustomFieldID].DataType == 6) 
					{
						var lookups = fieldsDefault.Value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
						var lookupIDs = new List<long>();
						lookups.ForEach(val =>
						{
							var lookupID = 0L;
							long.TryParse(val, out lookupID);
							if(lookupID<0 && fieldLookupValuesDic.ContainsKey(fieldsDefault.CustomFieldID) && fieldLookupValuesDic[fieldsDefault.CustomFieldID].ContainsKey(lookupID))
								lookupID = fieldLookupValuesDic[fieldsDefault.CustomFieldID][lookupID];
							lookupIDs.Add(lookupID);
						});
						fieldsDefault.Value = string.Join(",",lookupIDs);
					}
				}
				
				
				// For a positive custom field, a later default with the same FieldID,
				// CustomFieldID, LookupID and Range replaces an earlier one; the earlier one is
				// removed even if the new one fails the filter below.
				if (fieldsDefault.CustomFieldID > 0)
				{
					var temp = fieldsDefaults.Where(f =>
						f.FieldID == fieldsDefault.FieldID &&
						f.CustomFieldID == fieldsDefault.CustomFieldID &&
						f.LookupID ==fieldsDefault.LookupID &&
						f.Range == fieldsDefault.Range
					).FirstOrDefault();
					if (temp != null)
						fieldsDefaults.Remove(temp);
				}

				// Empty values are dropped unless the custom field has data type 4 with
				// "ABSeperator" in Extra, or the FieldID points to a data type 1 field.
				if (!string.IsNullOrEmpty(fieldsDefault.Value)
				    || (fieldsDic.ContainsKey(fieldsDefault.CustomFieldID) && fieldsDic[fieldsDefault.CustomFieldID].DataType == 4 
				    	&& fieldsDic[fieldsDefault.CustomFieldID].Extra!=null && fieldsDic[fieldsDefault.CustomFieldID].Extra.IndexOf("ABSeperator")>-1)
				    || (fieldsDic.ContainsKey(fieldsDefault.FieldID) && fieldsDic[fieldsDefault.FieldID].DataType == 1)
				    )
				{
					fieldsDefaults.Add(fieldsDefault);
				}
			});
			Log.GetLog().DebugFormat("Deleting all records in ABFieldsDefaults for templateID: {0}", templateID);
			// All defaults for the template are deleted before the bulk insert, so the list passed
			// in becomes the complete set.
			db.DeleteMany<ABFieldsDefault>().Where(i => i.TemplateID == templateID).Execute();
			var strFieldsDefaults = JSONHelper.ToJSON(fieldsDefaults);
			Log.GetLog().DebugFormat("Inserting records to ABFieldsDefaults: {0}", strFieldsDefaults);
			db.InsertBulk(fieldsDefaults);
			FeatureLogic.Instance.LogFeatureUsage(FeatureCode.Forms, templateID, strFieldsDefaults);
            // The template's TStamp is raised after the rows are written.
            var t = db.SingleById<ABTemplate>(templateID);
            t.TStamp = t.TStamp + 1;
            db.Save(t);
            Log.GetLog().DebugFormat("Exiting SaveFieldDefaults");
		}

		/// <summary>
		/// Rebuilds the field-level default row (FieldID and LookupID both -1) for one custom field
		/// from the lookup values stored with IsDefault set.
		/// </summary>
		public void SaveLookupFieldDefaults(long delegateID, long templateID, SelraNia.Shared.Web.Common.Entities.Templates.Field field)
		{
			Log.GetLog().DebugFormat("Entering SaveLookupFieldDefaults, DelegateID: {0}, TemplateID: {1}, FieldID: {2}", 
				delegateID, templateID,field.FieldID);

			var db = GetDB(false);
			Log.GetLog().DebugFormat("Deleting all records in ABFieldsDefaults for templateID: {0} and customFieldID: {1}", templateID, field.FieldID);
			// Only rows with FieldID and LookupID at or below zero are deleted, so defaults tied
			// to a specific field or lookup remain.
			db.DeleteMany<ABFieldsDefault>().Where(i => i.TemplateID == templateID && i.CustomFieldID== field.FieldID
			    && i.FieldID <= 0 &&  i.LookupID <= 0
			    ).Execute();
			Log.GetLog().DebugFormat("Getting all records in ABLookupValues for fieldID: {0} and IsDefault = 1", field.FieldID);
			// This reads IsDefault from the database, so the lookup values must already be saved.
			var defaults = db.FetchWhere<ABLookupValue>(lv => lv.FieldID == field.FieldID && lv.IsDefault == true);

			var fieldsDefault = new ABFieldsDefault()
			                    {
				                    CustomFieldID = field.FieldID,
				                    FieldID = -1,
				                    LookupID = -1,
				                    Name = field.Name,
				                    TemplateID = templateID,
				                    Value = string.Join(",", defaults.Select(x => x.LookupID.ToString()))
			                    };
			// When no value is flagged as default, the old row stays deleted and nothing is
			// inserted.
			if (!string.IsNullOrEmpty(fieldsDefault.Value))
			{
				Log.GetLog().DebugFormat("Inserting row in ABFieldsDefaults for fieldID: {0}, Value: {1}", field.FieldID,fieldsDefault.Value);
				db.Insert(fieldsDefault);
			}
			else
			{
				Log.GetLog().DebugFormat("Skiiping inserting row in ABFieldsDefaults for fieldID: {0} because value is empty", field.FieldID);
			}
			Log.GetLog().DebugFormat("Exiting SaveLookupFieldDefaults, DelegateID: {0}, TemplateID: {1}, FieldID: {2}", 
				delegateID, templateID,field.FieldID);
		}

		/// <summary>
		/// Copies Format, GridFormat and TooltipFormat onto the stored field and writes it only
		/// when at least one of them differs.
		/// </summary>
		public void SaveFieldFormat(SelraNia.Shared.Web.Common.Entities.Templates.Field field)
		{
			Log.GetLog().Debug("Entering SaveFieldFormat, fieldID: " + field.FieldID);
			var isDirty = false;
			var db = GetDB(false);
			var abField = db.SingleOrDefaultById<ABField>(field.FieldID);
			if (abField.Format != field.Format)
			{
				Log.GetLog().Debug("Saving field format from: " + abField.Format + "to: " + field.Format);
				abField.Format = field.Format;
				isDirty = true;
			}
			if (abField.GridFormat != field.GridFormat)
			{
				Log.GetLog().Debug("Saving field GridFormat from: " + abField.GridFormat + "to: " + field.GridFormat);
				abField.GridFormat = field.GridFormat;
				isDirty = true;
			}
			if (abField.TooltipFormat != field.TooltipFormat)
			{
				Log.GetLog().Debug("Saving field TooltipFormat from: " + abField.TooltipFormat + "to: " + field.TooltipFormat);
				abField.TooltipFormat = field.TooltipFormat;
				isDirty = true;
			}
			if (isDirty)
			{
				db.Save(abField);
			}
			Log.GetLog().Debug("Exiting SaveFieldFormat");
		}

		/// <summary>
		/// Writes a field's lookup values in list order. When no db is passed, the method checks
		/// edit permission and stores the field's Extra first; a caller that passes db is left to
		/// do that itself.
		/// </summary>
		public void SaveFieldLookupValues(long delegateID, SelraNia.Shared.Web.Common.Entities.Templates.Field i, long templateID, Database db = null, Dictionary<long, Dictionary<long, long>> lookupValuesDic = null)
		{
			if (db == null)
			{
				db = GetDB(false);
				if (!CanEditField(delegateID, templateID, i))
				{
					Log.ServerLog.Error("DelegateID: " + delegateID + " don't have permission to edit field " + (i != null ? i.FieldID + " (" + i.Name + ")" : "-1") + " in template " + templateID);
					throw new SecurityException("You don't have permission to edit this field");
				}

				var abField = db.SingleOrDefaultById<ABField>(i.FieldID);
				var original = Snapshotter.StartSnapshot(db, abField);
				abField.Extra = i.Extra;
				Snapshotter.Update(db, abField, original);
			}


			int sortOrder = 0;
			// With Extra "1", the values are sorted by ordinal text comparison, so their SortOrder
			// follows that order.
			if (i.Extra == "1")
			{
				i.LookupValues.Sort((i1, i2) => string.Compare(i1.Value, i2.Value, StringComparison.Ordinal));
			}
			if (i.LookupValues.Count > 50)
			{
				Log.ServerLog.Warn("The field " + i.FieldID + " contains " + i.LookupValues.Count + " values, save may take a while!!!");
			}

			// A field bound to a list keeps a single ABFieldList row, replaced here; its
			// individual values are not written.
			if (i.ListID>0)
			{
				var abFieldList = new ABFieldList()
					{
						FieldID = i.FieldID,
						ListID = i.ListID
					};

				db.DeleteWhere<ABFieldList>("FieldID = @0", abFieldList.FieldID);
				db.Insert(abFieldList);
			}
			else
			{
				// Existing rows are keyed by LookupID, so an incoming value whose ID matches a row
				// updates that row instead of adding one.
				var dbLookupValues =
					db.Fetch<ABLookupValue>("SELECT * FROM ABLookupValues WHERE FieldID = @FieldID", new { FieldID = i.FieldID })
						.ToDictionary(f => f.LookupID, f => f);
				i.LookupValues.ForEach(lv =>
				{
					ABLookupValue lookupValue = null;
					var oldLookupID = lv.ID;
					if (dbLookupValues.ContainsKey(lv.ID))
					{
						lookupValue = dbLookupValues[lv.ID];
					}
					else
					{
						lookupValue = new ABLookupValue()
						              {
							              TStamp = 0,
							              FieldID = i.FieldID,
						              };
					}

					// A negative ParentID refers to a value of the parent field created in the
					// same save; the parent field's map entries must already exist, so parent
					// fields are saved first.
					if (lv.ParentID < 0 && lookupValuesDic != null && lookupValuesDic.ContainsKey(i.ParentID) && lookupValuesDic[i.ParentID].ContainsKey(lv.ParentID))
					{
						lv.ParentID = lookupValuesDic[i.ParentID][lv.ParentID];
					}
					var original = Snapshotter.StartSnapshot(db, lookupValue);
					lookupValue.SortOrder = sortOrder;
					lookupValue.LookupValue = RemoveHiddenChars(lv.Value.Trim());
					lookupValue.GridValue = string.IsNullOrEmpty(lv.GridValue) ? "" : lv.GridValue.Trim();
					lookupValue.ParentLookupID = lv.ParentID;
					lookupValue.Enabled = lv.Enabled;
					lookupValue.IsDefault = lv.IsDefault;
					lookupValue.Color = lv.Color;
					lookupValue.Lock = lv.Lock;
					lookupValue.LookupKey = lv.Key;
					lookupValue.OriginalValue = RemoveHiddenChars(string.IsNullOrEmpty(lv.OriginalValue) ? lv.Value.Trim() : lv.OriginalValue.Trim());
					// SortOrder is the value's position in the list after any sort: 0, 1, 2 and so
					// on.
					sortOrder++;
					// A positive incoming ID goes through the snapshot update; any other ID is
					// inserted.
					if (oldLookupID > 0)
					{
						Snapshotter.Update(db, lookupValue, original);
					}
					else
					{
						db.Insert(lookupValue);
						// The client ID is mapped to the new LookupID, and lv.ID is overwritten,
						// so later steps and the caller see database IDs; the inner dictionary for
						// this field must already be present.
						if (lookupValuesDic != null)
							lookupValuesDic[i.FieldID][lv.ID] = lookupValue.LookupID;
						lv.ID = lookupValue.LookupID;
					}
				});
			}
			// The cached FullTemplate is evicted so the next read reflects the new values.
			if (templateID > 0)
				EntityBaseCache<FullTemplate>.RemoveItem(templateID);
		}

		private string RemoveHiddenChars(string value)
		{
			// Removes every U+200F character; it is applied to LookupValue and OriginalValue
			// before they are stored.
			return value.Replace(((char) 0x200F).ToString(), "");
		}

		/// <summary>
		/// The steps run in this order because SaveLookupFieldDefaults reads the IsDefault flags
		/// that SaveFieldLookupValues writes. The timestamp is then updated, the template is
		/// removed from cache, and the feature use is logged.
		/// </summary>
		public void SaveFieldLookup(long delegateID, long templateID, SelraNia.Shared.Web.Common.Entities.Templates.Field field)
		{
			try
			{
				SaveFieldLookupValues(delegateID, field, templateID);
				SaveFieldFormat(field);
				SaveLookupFieldDefaults(delegateID, templateID, field);
				UpdateTimeStamp(delegateID, templateID);
				var p = PrincipalInfo.GetPrincipal(false,false);
				RemoveTemplateFromCache(delegateID, templateID, p);
				FeatureLogic.Instance.LogFeatureUsage(FeatureCode.Forms, templateID,JSONHelper.ToJSON(field));
			}
			catch (Exception ex)
			{
				// Failures are logged with their IDs and thrown again to the caller.
				Log.ServerLog.ErrorFormat("SaveFieldLookup failed!! delegateID: {0}, templateID: {1}", delegateID, templateID);
				throw ex;
			}
		}

		private bool HashAttachmentRequired()
		{
			// Reads the server setting "HashAttachment" and returns it after logging it.
			var hash = SettingsModal.Modal.GetServerSettings("HashAttachment", true);
			Log.ServerLog.Debug("Exiting HashAttachment: " + hash.ToString());
			return hash;
		}
		/// <summary>
		/// Inserts attachments that have no ID yet and writes the new AttachID back onto each one.
		/// The template's attachment links are then replaced.
		/// </summary>
		public void SaveTemplateAttachments(long delegateID, FullTemplate template, Database db)
		{
			template.TemplateAttachments.ForEach(i =>
			{
				if (i.AttachID < 1)
				{
					var attachment = new ABAttachment()
					{
						AttachID = 0,
						DocID = 0,
						AttachedBy = delegateID,
						AttachType = (int)i.AttachType,
						BinaryData = i.BinaryData,
						Name = i.Name,
						DisplayText = i.Url,
						Size = i.BinaryData != null ? i.BinaryData.Length : 0
					};
					db.Insert(attachment);
					i.AttachID = attachment.AttachID;
				}
			});

			var sql = @"
			DELETE FROM ABTemplateAttachments WHERE TemplateID = @TemplateID
			";
			// All links are deleted first, so the links inserted below become the template's
			// complete set.
			db.Execute(sql, new { TemplateID = template.TemplateID });

			// Solution and WSDL attachments are still stored as ABAttachment rows but get no
			// template link.
			var attachments = template.TemplateAttachments.Where(i => i.AttachType != AttachmentTypeEnum.Solution && i.AttachType != AttachmentTypeEnum.WSDL).ToList()
				.ConvertAll(i =>
				{
					return new ABTemplateAttachment
					{
						TemplateID = template.TemplateID,
						AttachID = i.AttachID,
					};
				});
			db.InsertBulk(attachments);
		}

		public List<SelraNia.Shared.Web.Common.Entities.Templates.TemplateAttachment> AddAttachments(long delegateID, long templateID, List<SelraNia.Shared.Web.Common.Entities.Templates.TemplateAttachment> attachments, string type = "", string lang = "")
		{
			// Once the attachments are added, the template timestamp is updated.
			var newAttachments = AddAttachmentsInner(delegateID, templateID, attachments, type, lang);
			UpdateTimeStamp(delegateID, templateID);
			return newAttachments;
		}
	}
}
