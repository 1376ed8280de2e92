/*
 * Builds a FullTemplate from a template client data set, laid over an existing template when one
 * is given. The old template goes to JSON and back. The first template row then sets the header
 * values, and any other template rows are ignored. Each field row updates or adds its field by
 * FieldID, along with that field's relation for this template. Lookup values and rights come from
 * the data set. Fields, relations and rights that the data set doesn't mention stay as they were.
 */
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.ClientDataSets;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Shared.Web.Common.Converters
{
	/// <summary>
	/// The template that a client data set (from an exit point or the client) describes: the old template (when there is one)
	/// with the template row, the fields, their relations, lookup values and the template rights of the data set over it.
	/// </summary>
	public static class TemplateDatasetToFullTemplateConverter
	{
		public static FullTemplate ToFullTemplate(CTemplateDataset ds, FullTemplate oldTemplate)
		{
			FullTemplate template = oldTemplate == null ? new FullTemplate() : JSONHelper.ToObject<FullTemplate>(JSONHelper.ToJSON(oldTemplate));
			// With no data set or no template row, the result is the old template as read back, or
			// an empty FullTemplate when there was none.
			if (ds == null || ds.Template.Count == 0)
			{
				return template;
			}
			CTemplateDataset.TemplateRow templateRow = ds.Template[0];
			template.TemplateID = templateRow.TemplateID;
			template.Name = templateRow.Name;
			template.Description = templateRow.Description;
			template.DocType = templateRow.DocType;
			template.TStamp = templateRow.TStamp;
			template.CreatedBy = templateRow.CreatedBy;

			List<Field> fields = template.Fields ?? new List<Field>();
			List<FieldsRelation> relations = template.FieldRelations ?? new List<FieldsRelation>();
			foreach (CTemplateDataset.FieldsRow fieldRow in ds.Fields)
			{
				// A FieldID that appears twice in the data set updates the same field twice, so
				// the later row wins.
				Field field = fields.FirstOrDefault(f => f.FieldID == fieldRow.FieldID);
				if (field == null)
				{
					field = new Field { FieldID = fieldRow.FieldID };
					fields.Add(field);
				}
				field.Name = fieldRow.Name;
				field.Description = fieldRow.Description;
				field.DataType = fieldRow.DataType;
				field.IsPrivate = fieldRow.IsPrivate;
				field.IsNumerator = fieldRow.IsNumerator;
				field.IsReadOnly = fieldRow.IsReadOnly;
				field.Extra = fieldRow.Extra;
				field.Format = fieldRow.Format;
				field.PropertiesJSON = fieldRow.Properties;
				field.CreatedBy = fieldRow.CreatedBy;
				List<LookupValue> lookups = ds.LookupValues.Where(l => l.FieldID == fieldRow.FieldID)
					.Select(l => new LookupValue { ID = l.LookupID, FieldID = l.FieldID, SortOrder = l.SortOrder, Value = l.Value, Enabled = l.Enabled, IsDefault = l.IsDefault }).ToList();
				// A field with no lookup rows keeps its earlier lookup values rather than losing
				// them.
				if (lookups.Count > 0)
				{
					field.LookupValues = lookups;
				}

				// Matching on this template's id leaves the relations of other templates in the
				// list untouched.
				FieldsRelation relation = relations.FirstOrDefault(r => r.FieldID == fieldRow.FieldID && r.TemplateID == template.TemplateID);
				if (relation == null)
				{
					relation = new FieldsRelation { FieldID = fieldRow.FieldID, TemplateID = template.TemplateID };
					relations.Add(relation);
				}
				relation.Required = fieldRow.Required;
				relation.Usage = fieldRow.Usage;
				relation.Enabled = fieldRow.Enabled;
				relation.SortIndex = (int)fieldRow.SortIndex;
				relation.IsInfluencing = fieldRow.IsInfluencing;
				relation.IsKey = fieldRow.IsKey;
			}
			template.Fields = fields;
			template.FieldRelations = relations;

			// Rights are replaced as a whole, each stamped with this template's id; with no right
			// rows the old rights stay.
			if (ds.TemplateRights.Count > 0)
			{
				template.TemplateRights = ds.TemplateRights
					.Select(r => new TemplateRight { TemplateID = template.TemplateID, PrincipalID = r.PrincipalID, AccessRight = r.Right }).ToList();
			}
			return template;
		}
	}
}
