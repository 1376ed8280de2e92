using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations
{
	/// <summary>
	/// Recalculates the calculated fields of an item hierarchy before it is saved: first the sub items' own
	/// calculated fields, then the asked fields of the item (which may read its sub items through [ABC_…]).
	/// Returns the items whose values changed. Fields set by hand (IsManualCalc) keep their value.
	/// </summary>
	public class CalculatorEngine
	{
		private const int MaxPasses = 5;

		private readonly DelegateWrapper delegates;
		private readonly TemplatesFields templates;
		private readonly PrincipalItem principal;
		private readonly bool useDateTime;

		public CalculatorEngine(DelegateWrapper delegateWrapper, TemplatesFields templatesFields, PrincipalItem principal, bool useDateTime)
		{
			this.delegates = delegateWrapper ?? new DelegateWrapper();
			this.templates = templatesFields;
			this.principal = principal;
			this.useDateTime = useDateTime;
		}

		public List<Item> GetCalculatedItems(Item item, List<long> fieldIDs, bool handleInfluencing, bool subItemsByDB)
		{
			List<Item> changedItems = new List<Item>();
			if (item == null || templates == null || templates.FieldsRelationsDic == null)
			{
				return changedItems;
			}
			Log.GetLog().DebugFormat("Entering CalculatorEngine.GetCalculatedItems, docID: {0}, fields: {1}", item.DocID, fieldIDs != null ? string.Join(",", fieldIDs) : "");

			if (item.SubItems != null)
			{
				foreach (Item subItem in item.SubItems.Where(s => s != null))
				{
					if (CalculateFields(subItem, item, CalculatedFieldIDs(subItem)))
					{
						changedItems.Add(subItem);
					}
				}
			}

			List<long> itemFieldIDs = fieldIDs != null && fieldIDs.Count > 0 ? fieldIDs : CalculatedFieldIDs(item);
			if (CalculateFields(item, null, itemFieldIDs))
			{
				changedItems.Insert(0, item);
			}

			Log.GetLog().DebugFormat("Exiting CalculatorEngine.GetCalculatedItems, changed items: {0}", string.Join(",", changedItems.Select(i => i.DocID)));
			return changedItems;
		}

		private List<long> CalculatedFieldIDs(Item item)
		{
			if (item.Template == null || templates.FieldRelations == null)
			{
				return new List<long>();
			}
			long templateID = item.Template.ID;
			return templates.FieldRelations
				.Where(r => r.TemplateID == templateID && r.Enabled && !string.IsNullOrWhiteSpace(r.Formula))
				.Select(r => r.FieldID)
				.Distinct()
				.ToList();
		}

		/// <summary>
		/// Calculates the fields of one item, again while a pass still changes a value (fields that read other calculated fields).
		/// </summary>
		private bool CalculateFields(Item item, Item parent, List<long> fieldIDs)
		{
			bool changed = false;
			if (item.Template == null || fieldIDs == null || fieldIDs.Count == 0)
			{
				return false;
			}
			for (int pass = 0; pass < MaxPasses; pass++)
			{
				bool passChanged = false;
				foreach (long fieldID in fieldIDs)
				{
					FieldsRelation relation;
					if (!templates.FieldsRelationsDic.TryGetValue(item.Template.ID + "_" + fieldID, out relation) || string.IsNullOrWhiteSpace(relation.Formula))
					{
						continue;
					}
					if (item.FieldsValues == null)
					{
						item.FieldsValues = new List<FieldValue>();
					}
					FieldValue fieldValue = item.FieldsValues.Find(fv => fv.FieldID == fieldID);
					if (fieldValue != null && fieldValue.IsManualCalc == true)
					{
						continue;
					}

					string value;
					try
					{
						value = Calculate(item, parent, fieldID, relation.Formula);
					}
					catch (Exception ex)
					{
						Log.GetLog().Error("CalculatorEngine: calculating field " + fieldID + " of item " + item.DocID + " failed, formula: " + relation.Formula, ex);
						continue;
					}

					string key = value;
					Field field = templates.Fields != null ? templates.Fields.Find(f => f.FieldID == fieldID) : null;
					if (field != null && field.LookupValues != null && field.LookupValues.Count > 0)
					{
						var lookupValue = field.LookupValues.Find(lv => lv.Key == value || lv.Value == value);
						if (lookupValue != null)
						{
							key = lookupValue.ID.ToString();
							value = lookupValue.Value;
						}
					}

					if (fieldValue == null)
					{
						item.FieldsValues.Add(new FieldValue { FieldID = fieldID, Key = key, Value = value });
						passChanged = true;
					}
					else if (fieldValue.Value != value || fieldValue.Key != key)
					{
						fieldValue.Key = key;
						fieldValue.Value = value;
						passChanged = true;
					}
				}
				changed = changed || passChanged;
				if (!passChanged)
				{
					break;
				}
			}
			return changed;
		}

		private string Calculate(Item item, Item parent, long fieldID, string formula)
		{
			if (FormulaResolver.IsExitPointFormula(formula))
			{
				long delegateID = principal != null ? principal.PrincipalID : 1;
				return delegates.GetCalculatedValueFromExitPoint != null ? delegates.GetCalculatedValueFromExitPoint(delegateID, fieldID, item, formula) : "0";
			}
			FormulaResolver resolver = new FormulaResolver
			{
				UseDateTime = useDateTime,
				ParentOf = it => it == item ? parent : null,
				FieldValueOf = (it, id) =>
				{
					object value = FormulaResolver.RawValueOf(it, id);
					string text = value as string;
					if (text != null && delegates.StripHtml != null && text.IndexOf('<') >= 0)
					{
						return delegates.StripHtml(text);
					}
					return value;
				},
				ReplaceBookmark = (bookmark, it, parentItem) =>
					delegates.ReplaceBookmarkValues != null ? delegates.ReplaceBookmarkValues(bookmark, it, parentItem, true) : ""
			};
			return resolver.Calculate(formula, item);
		}
	}
}
