/*
 * Extends Template with everything loaded for one template: fields, relations, defaults, sub
 * types, attachments and rights. SetLookupValuesToFieldsAndSubTypes attaches lookup values to the
 * fields in place, preferring a bound list's values over the field's own. ToTemplateDataset copies
 * the template, its fields with this template's relation settings, their lookup values and the
 * rights into a CTemplateDataset. Run the setter before ToTemplateDataset if the dataset should
 * carry lookup values, because the dataset reads them from the fields.
 */
using System.Collections.Generic;
using SelraNia.Common.ClientDataSets;
using System.Linq;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// A template with its fields, relations, defaults, sub types, attachments and rights.
	public class FullTemplate : Template
	{
		/// <summary>
		/// Eight lists start empty. CustomTabs, FieldsLabels, InfluencingMapping, Numerators and
		/// TemplateSystemFields stay null until they are assigned.
		/// </summary>
		public FullTemplate()
		{
			Fields = new List<Field>();
			FieldRelations = new List<FieldsRelation>();
			FieldDefaults = new List<FieldDefaults>();
			SubTypes = new List<SubType>();
			ExistingSubTypes = new List<ExistingSubType>();
			TemplateAttachments = new List<TemplateAttachment>();
			TemplateRights = new List<TemplateRight>();
			FieldsRights = new List<FieldRight>();
		}

		public List<TopSql.ABCustomTab> CustomTabs { get; set; }
		public List<ExistingSubType> ExistingSubTypes { get; set; }
		public List<FieldDefaults> FieldDefaults { get; set; }
		public List<FieldsRelation> FieldRelations { get; set; }
		public List<Field> Fields { get; set; }
		public List<TopSql.ABFieldsLabel> FieldsLabels { get; set; }
		public List<FieldRight> FieldsRights { get; set; }
		public List<TopSql.ABInfluencingMapping> InfluencingMapping { get; set; }
		public List<TopSql.ABNumerator> Numerators { get; set; }
		public List<SubType> SubTypes { get; set; }
		public List<TemplateAttachment> TemplateAttachments { get; set; }
		public List<TemplateRight> TemplateRights { get; set; }
		public List<TopSql.ABTemplateSystemField> TemplateSystemFields { get; set; }

		// Gives each field its lookup values: its own ones, or those of the list the field is bound to.
		public void SetLookupValuesToFieldsAndSubTypes(List<LookupValue> lookupValues, List<ABListItem> listItems, List<ABFieldList> fieldLists)
		{
			// Only the fields receive values; with no field list there is nothing to do.
			if (Fields == null)
			{
				return;
			}
			// Lookup values are grouped by owning field id, and a null input counts as empty.
			Dictionary<long, List<LookupValue>> byField = (lookupValues ?? new List<LookupValue>()).GroupBy(l => l.FieldID).ToDictionary(g => g.Key, g => g.ToList());
			// If a list id appears more than once, the first item wins and later duplicates are
			// ignored.
			Dictionary<long, ABListItem> lists = (listItems ?? new List<ABListItem>()).GroupBy(l => l.ListID).ToDictionary(g => g.Key, g => g.First());
			// A field bound to several lists uses the first binding in input order.
			Dictionary<long, long> fieldToList = (fieldLists ?? new List<ABFieldList>()).GroupBy(f => f.FieldID).ToDictionary(g => g.Key, g => g.First().ListID);
			foreach (Field field in Fields)
			{
				List<LookupValue> values;
				long listID;
				ABListItem list;
				// The bound list wins only if it exists and has values. For example, field 7 bound
				// to list 3 whose LookupValues is null falls back to field 7's own values. A field
				// matching neither keeps whatever it already had.
				if (fieldToList.TryGetValue(field.FieldID, out listID) && lists.TryGetValue(listID, out list) && list.LookupValues != null)
				{
					// The cast narrows the long list id to the int ListID property.
					field.ListID = (int)listID;
					// The collection is assigned by reference, so every field bound to the same
					// list points at one collection.
					field.LookupValues = list.LookupValues;
				}
				else if (byField.TryGetValue(field.FieldID, out values))
				{
					field.LookupValues = values;
				}
			}
		}

		// The template as the client data set that the numerator and document code read: the template row, its fields
		// (with this template's relation data), their lookup values and the template rights.
		public CTemplateDataset ToTemplateDataset(long userID)
		{
			CTemplateDataset ds = new CTemplateDataset();
			CTemplateDataset.TemplateRow templateRow = ds.Template.NewTemplateRow();
			templateRow.TemplateID = TemplateID;
			templateRow.Name = Name;
			templateRow.Description = Description;
			templateRow.DocType = DocType;
			templateRow.TStamp = TStamp;
			templateRow.CreatedBy = CreatedBy;
			// OwnerID comes from the caller's userID, not from the template's CreatedBy.
			templateRow.OwnerID = userID;
			ds.Template.AddTemplateRow(templateRow);
			if (Fields != null)
			{
				foreach (Field field in Fields)
				{
					// A repeated field id is skipped, so only its first occurrence is copied.
					if (ds.Fields.FindByFieldID(field.FieldID) != null)
					{
						continue;
					}
					CTemplateDataset.FieldsRow fieldRow = ds.Fields.NewFieldsRow();
					fieldRow.FieldID = field.FieldID;
					fieldRow.Name = field.Name;
					fieldRow.Description = field.Description;
					fieldRow.DataType = field.DataType;
					fieldRow.IsPrivate = field.IsPrivate;
					fieldRow.IsNumerator = field.IsNumerator;
					fieldRow.IsReadOnly = field.IsReadOnly;
					fieldRow.Extra = field.Extra;
					fieldRow.Format = field.Format;
					fieldRow.Properties = field.PropertiesJSON;
					fieldRow.CreatedBy = field.CreatedBy;
					// Takes the first relation in list order whose template is this one or 0. A
					// template-0 row listed earlier wins over this template's own row. With no
					// match, the relation columns keep their defaults.
					FieldsRelation relation = FieldRelations == null ? null : FieldRelations.FirstOrDefault(r => r.FieldID == field.FieldID && (r.TemplateID == TemplateID || r.TemplateID == 0));
					if (relation != null)
					{
						fieldRow.Required = relation.Required;
						fieldRow.Usage = relation.Usage;
						fieldRow.Enabled = relation.Enabled;
						fieldRow.SortIndex = relation.SortIndex;
						fieldRow.IsInfluencing = relation.IsInfluencing;
						fieldRow.IsKey = relation.IsKey;
					}
					ds.Fields.AddFieldsRow(fieldRow);
					if (field.LookupValues != null)
					{
						foreach (LookupValue lookup in field.LookupValues)
						{
							// A lookup id that is already present, such as a list shared by two
							// fields, is added once, under the first field that had it.
							if (ds.LookupValues.FindByLookupID(lookup.ID) == null)
							{
								ds.LookupValues.AddLookupValuesRow(lookup.ID, field.FieldID, lookup.SortOrder, null, lookup.Value, 0, true, false);
							}
						}
					}
				}
			}
			if (TemplateRights != null)
			{
				foreach (TemplateRight right in TemplateRights)
				{
					// One rights row per principal; a later duplicate is dropped.
					if (ds.TemplateRights.FindByPrincipalID(right.PrincipalID) == null)
					{
						ds.TemplateRights.AddTemplateRightsRow(right.PrincipalID, right.AccessRight);
					}
				}
			}
			// Marks every row as unchanged, so the set reads as loaded data rather than as pending
			// inserts.
			ds.AcceptChanges();
			return ds;
		}

		public string ToJSON()
		{
			return JSONHelper.ToJSON(this);
		}
	}
}
