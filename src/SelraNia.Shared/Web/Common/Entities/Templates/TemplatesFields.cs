/*
 * Bundles the lists the template query returns and builds lookups over them. The full constructor
 * replaces null lists with empty ones, attaches lookup values to the fields, and then fills the
 * three dictionaries. GetFieldsRelation reads by key and falls back to scanning the list. The
 * dictionaries reflect the lists only as they were at construction, so items added later are found
 * by the relation scan but not through TemplatesDic or FieldsDic.
 */
using System.Collections.Generic;
using System.Linq;
using SelraNia.Shared.Web.Common.Entities.TopSql;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// All templates a user may use, with every field, relation, default and sub type, as WEBGetTemplates returns them,
	// and the dictionaries the callers look them up in (templates and fields by id, relations by "templateID_fieldID").
	public class TemplatesFields
	{
		/// <summary>
		/// Every list and dictionary starts empty except Attachments, Numerators, ExistingSubTypes,
		/// StartDateFromDocParent, CreatorFromDocParent, SystemFields, Rules and CustomTabs, which
		/// stay null here.
		/// </summary>
		public TemplatesFields()
		{
			Templates = new List<Template>();
			TemplatesDic = new Dictionary<long, Template>();
			Fields = new List<Field>();
			FieldsDic = new Dictionary<long, Field>();
			FieldRelations = new List<FieldsRelation>();
			FieldsRelationsDic = new Dictionary<string, FieldsRelation>();
			FieldDefaults = new List<FieldDefaults>();
			SubTypes = new List<SubType>();
			FieldsRights = new List<FieldRight>();
			FieldsLabels = new List<ABFieldsLabel>();
			InfluencingMapping = new List<ABInfluencingMapping>();
			CalculatedFieldsRelations = new List<ABCalculatedFieldsRelation>();
		}

		/// <summary>
		/// Runs the parameterless constructor first, so FieldsRights and InfluencingMapping, which
		/// have no parameter, end up as empty lists rather than null.
		/// </summary>
		public TemplatesFields(List<Template> templates, List<Field> fields, List<FieldsRelation> fieldsRelations, List<LookupValue> lookups,
			List<FieldDefaults> defaults, List<SubType> subTypes, List<TemplateAttachment> attachments, List<ABNumerator> numerators,
			List<ExistingSubType> existingSubTypes, List<IDLong> startDateFromDocParent, List<IDLong> creatorFromDocParent,
			List<ABTemplateSystemField> systemFields, List<ABRule> rules, List<ABListItem> lists, List<ABFieldList> fieldLists,
			List<ABFieldsLabel> labels, List<ABCalculatedFieldsRelation> calculatedFieldsRelations, List<ABCustomTab> customTabs)
			: this()
		{
			Templates = templates ?? new List<Template>();
			Fields = fields ?? new List<Field>();
			FieldRelations = fieldsRelations ?? new List<FieldsRelation>();
			FieldDefaults = defaults ?? new List<FieldDefaults>();
			SubTypes = subTypes ?? new List<SubType>();
			FieldsLabels = labels ?? new List<ABFieldsLabel>();
			CalculatedFieldsRelations = calculatedFieldsRelations ?? new List<ABCalculatedFieldsRelation>();
			Attachments = attachments ?? new List<TemplateAttachment>();
			Numerators = numerators ?? new List<ABNumerator>();
			ExistingSubTypes = existingSubTypes ?? new List<ExistingSubType>();
			StartDateFromDocParent = startDateFromDocParent ?? new List<IDLong>();
			CreatorFromDocParent = creatorFromDocParent ?? new List<IDLong>();
			SystemFields = systemFields ?? new List<ABTemplateSystemField>();
			Rules = rules ?? new List<ABRule>();
			CustomTabs = customTabs ?? new List<ABCustomTab>();

			// lookup values: a field's own ones, or those of the list it is bound to
			FullTemplate valuesSetter = new FullTemplate { Fields = Fields };
			// Borrows FullTemplate's setter. Because the setter shares this object's Fields list,
			// these fields get their lookup values in place. FieldsDic is built afterwards from
			// the same Field objects.
			valuesSetter.SetLookupValuesToFieldsAndSubTypes(lookups, lists, fieldLists);

			foreach (Template template in Templates)
			{
				// A repeated id overwrites the earlier entry, so the dictionary returns the last
				// template with that id; fields behave the same way.
				TemplatesDic[template.TemplateID] = template;
			}
			foreach (Field field in Fields)
			{
				FieldsDic[field.FieldID] = field;
			}
			foreach (FieldsRelation relation in FieldRelations)
			{
				// The key is "templateID_fieldID", so template 12 and field 305 give "12_305". The
				// separator keeps template 1 with field 23 apart from template 12 with field 3.
				FieldsRelationsDic[relation.TemplateID + "_" + relation.FieldID] = relation;
			}
		}

		public List<ABTemplateSystemField> SystemFields { get; set; }
		public List<TemplateAttachment> Attachments { get; set; }
		public List<ABCalculatedFieldsRelation> CalculatedFieldsRelations { get; set; }
		public List<IDLong> CreatorFromDocParent { get; set; }
		public List<ABCustomTab> CustomTabs { get; set; }
		public List<ExistingSubType> ExistingSubTypes { get; set; }
		public List<FieldDefaults> FieldDefaults { get; set; }
		public List<FieldsRelation> FieldRelations { get; set; }
		public List<Field> Fields { get; set; }
		public Dictionary<long, Field> FieldsDic { get; set; }
		public List<ABFieldsLabel> FieldsLabels { get; set; }
		public Dictionary<string, FieldsRelation> FieldsRelationsDic { get; set; }
		public List<FieldRight> FieldsRights { get; set; }
		public List<ABInfluencingMapping> InfluencingMapping { get; set; }
		public List<ABNumerator> Numerators { get; set; }
		public List<ABRule> Rules { get; set; }
		public List<IDLong> StartDateFromDocParent { get; set; }
		public List<SubType> SubTypes { get; set; }
		public List<Template> Templates { get; set; }
		public Dictionary<long, Template> TemplatesDic { get; set; }

		// The relation of a field to a template (its usage, required, formula, ...), or null when the field is not in it.
		public FieldsRelation GetFieldsRelation(long templateID, long fieldID)
		{
			FieldsRelation relation;
			// Fast path through the dictionary built at construction.
			if (FieldsRelationsDic != null && FieldsRelationsDic.TryGetValue(templateID + "_" + fieldID, out relation))
			{
				return relation;
			}
			// The fallback scan finds relations added to FieldRelations after construction, and
			// still works when the dictionary has been set to null.
			return FieldRelations == null ? null : FieldRelations.FirstOrDefault(r => r.TemplateID == templateID && r.FieldID == fieldID);
		}
	}
}
