/*
 * Turns one calculated field's formula into a string by handing it to FormulaResolver, whose
 * callbacks find a parent, replace bookmarks and read field values. A field value that has its own
 * formula is calculated by a recursive call to GetCalculatedValue. All recursive calls share one
 * calcFieldsSet of fields still being calculated, so a field already in progress is read raw
 * instead of recursed into, which breaks cycles. Exit-point formulas skip the resolver, and any
 * resolver failure yields "0".
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations
{
	/// <summary>
	/// Calculates the value of one calculated field of an item as the client sends it (CalculateFieldValue):
	/// the formula's bookmarks read the item, its sub items and its parent from itemsDic; a bookmark of another
	/// calculated field is calculated first; [AB_FUNC_name] hands the formula to that exit point.
	/// </summary>
	public class CalculatedFieldsLogic
	{
		private readonly TemplatesFields templates;
		private readonly GetCalculatedValueFromExitPoint getCalculatedValueFromExitPoint;
		private readonly PrincipalItem principal;
		private readonly bool useDateTime;
		private readonly StripHtml stripHtml;

		public CalculatedFieldsLogic(TemplatesFields templates, GetCalculatedValueFromExitPoint getCalculatedValueFromExitPoint, PrincipalItem principal, bool useDateTime, StripHtml stripHtml)
		{
			this.templates = templates;
			this.getCalculatedValueFromExitPoint = getCalculatedValueFromExitPoint;
			this.principal = principal;
			this.useDateTime = useDateTime;
			this.stripHtml = stripHtml;
		}

		public string GetCalculatedValue(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Field> calculatedFieldsDic,
			Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet, Dictionary<long, Item> itemsDic, ref bool hasExternalOperand)
		{
			Log.GetLog().DebugFormat("Entering CalculatedFieldsLogic.GetCalculatedValue, delegateID: {0}, fieldID: {1}, docID: {2}, formula: {3}", delegateID, fieldID, item != null ? item.DocID : -1, formula);
			// The set is passed by ref, so a set created here goes back to the caller and is
			// shared by every nested call.
			if (calcFieldsSet == null)
			{
				calcFieldsSet = new HashSet<long>();
			}
			if (item == null || string.IsNullOrWhiteSpace(formula))
			{
				return "";
			}
			// Exit-point formulas never enter the in-progress set; with no exit-point delegate
			// they give "0".
			if (FormulaResolver.IsExitPointFormula(formula))
			{
				hasExternalOperand = true;
				return getCalculatedValueFromExitPoint != null ? getCalculatedValueFromExitPoint(delegateID, fieldID, item, formula) : "0";
			}

			HashSet<long> inProgress = calcFieldsSet;
			bool external = false;
			// This marks the field as in progress until the finally block. For example, when A
			// reads B and B reads A, the inner read of A gets A's raw value instead of recursing
			// forever.
			inProgress.Add(fieldID);
			string result;
			try
			{
				FormulaResolver resolver = new FormulaResolver
				{
					UseDateTime = useDateTime,
					ParentOf = it => ParentOf(it, itemsDic),
					// the other bookmarks ([AB_Subject], [AB_DueDate], …) as the save path replaces them (ServerWebModal's ReplaceBookmarkValues)
					ReplaceBookmark = (bookmark, it, parentItem) => ItemNumeratorHelper.Instance.ReplaceBookmarkValues(bookmark, it, parentItem, true),
					FieldValueOf = (it, id) =>
					{
						FieldsRelation relation;
						// The relation key is "templateID_fieldID": template 7, field 42 gives
						// "7_42", and an item with no template gives "0_42".
						string key = (it.Template != null ? it.Template.ID : 0) + "_" + id;
						if (calculatedFieldRelationsDic != null && calculatedFieldRelationsDic.TryGetValue(key, out relation)
							&& !string.IsNullOrWhiteSpace(relation.Formula) && !inProgress.Contains(id))
						{
							HashSet<long> set = inProgress;
							// The same set instance goes down, so nested additions and removals
							// are visible here; external gathers the exit-point flags of nested
							// calls.
							string inner = GetCalculatedValue(delegateID, id, it, relation.Formula, calculatedFieldsDic, calculatedFieldRelationsDic, ref set, itemsDic, ref external);
							return FormulaResolver.Typed(inner, null);
						}
						// Fields with no formula, or fields already in progress, are read raw.
						return TextValue(FormulaResolver.RawValueOf(it, id));
					}
				};
				result = resolver.Calculate(formula, item);
			}
			catch (Exception ex)
			{
				Log.GetLog().Error("CalculatedFieldsLogic.GetCalculatedValue failed for field " + fieldID + ", formula: " + formula, ex);
				// A failure is logged and the field gets "0" rather than an exception.
				result = "0";
			}
			finally
			{
				// Removing the field afterwards lets a sibling branch calculate it again: if A
				// reads both B and C, and both read D, then D is calculated twice instead of being
				// blocked.
				inProgress.Remove(fieldID);
			}
			hasExternalOperand = hasExternalOperand || external;
			Log.GetLog().DebugFormat("Exiting CalculatedFieldsLogic.GetCalculatedValue, field: {0}, value: {1}", fieldID, result);
			return result;
		}

		private object TextValue(object value)
		{
			string text = value as string;
			// Only strings that contain '<' go through stripHtml; every other value is returned as
			// it is.
			if (text != null && stripHtml != null && text.IndexOf('<') >= 0)
			{
				return stripHtml(text);
			}
			return value;
		}

		private static Item ParentOf(Item item, Dictionary<long, Item> itemsDic)
		{
			if (item == null || item.ParentItems == null || itemsDic == null)
			{
				return null;
			}
			// The first parent found in itemsDic wins, parents missing from itemsDic are skipped,
			// and null comes back when none is found.
			foreach (ParentItem parentItem in item.ParentItems)
			{
				Item parent;
				if (parentItem != null && itemsDic.TryGetValue(parentItem.DocID, out parent))
				{
					return parent;
				}
			}
			return null;
		}
	}
}
