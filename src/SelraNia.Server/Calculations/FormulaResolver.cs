/*
 * Rewrites a formula string in four passes, in a fixed order, then hands it to FormulaEvaluator.
 * First COUNTVALUE and COUNT calls become number literals. Then AB-family bookmarks become
 * variables named __v0, __v1 and so on, holding a double, a DateTime, text, or a list for ABC/ABR.
 * Last, any other bracketed text becomes a variable filled through the ReplaceBookmark callback.
 * The parent is looked up once per call and shared by every pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations
{
	/// <summary>
	/// Turns the bookmarks of a calculated field's formula into values and evaluates it:
	/// [AB_id] a field of the item, [ABP_id] of its parent, [ABC_id] of its sub items (a list),
	/// [ABR_linkFieldID_id] of the items its link field names (a list), [AB_DocID] / [ABP_DocID],
	/// COUNT(fieldID, AB|ABP|ABC|ABR_linkFieldID, ...) the items of those relations whose field has a value,
	/// COUNTVALUE(fieldID, value, relations...) those whose field holds the value.
	/// Other bookmarks go through the replaceBookmark callback when there is one.
	/// </summary>
	public class FormulaResolver
	{
		/// <summary>
		/// Group 2 is everything up to the closing bracket, so "[ABR_12_34]" gives relation ABR and
		/// name "12_34".
		/// </summary>
		private static readonly Regex BookmarkRegex = new Regex(@"\[(ABP|ABC|ABR|AB)_([^\]\[]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Runs after BookmarkRegex, so AB-family bookmarks are already replaced and only other
		/// bracketed text is left for it.
		/// </summary>
		private static readonly Regex OtherBookmarkRegex = new Regex(@"\[([^\]\[]+)\]", RegexOptions.Compiled);
		/// <summary>
		/// Group 1 is the field ID, group 2 a double-quoted, single-quoted or bare value (a bare
		/// one can't hold a comma), and group 3 the relations up to the first ")"; COUNTVALUE(7,
		/// "Open", AB, ABC) gives 7, "Open" and "AB, ABC".
		/// </summary>
		private static readonly Regex CountValueRegex = new Regex(@"COUNTVALUE\(\s*(\d+)\s*,\s*(""[^""]*""|'[^']*'|[^,\)]*)\s*,\s*([^\)]*)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// "COUNT\(" can't match inside COUNTVALUE( because a V follows COUNT there; COUNT(7, ABC,
		/// ABR_12) gives 7 and "ABC, ABR_12".
		/// </summary>
		private static readonly Regex CountRegex = new Regex(@"COUNT\(\s*(\d+)\s*,\s*([^\)]*)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>The value of a field of an item, as the formula sees it (number, date or text).</summary>
		public Func<Item, long, object> FieldValueOf { get; set; }

		/// <summary>The parent of an item, or null.</summary>
		public Func<Item, Item> ParentOf { get; set; }

		/// <summary>Replaces a bookmark that is not a field ([AB_Subject], dates, …); null leaves such bookmarks empty.</summary>
		public Func<string, Item, Item, string> ReplaceBookmark { get; set; }

		/// <summary>
		/// Passed unchanged to FormulaEvaluator.Evaluate.
		/// </summary>
		public bool UseDateTime { get; set; }

		public static bool IsExitPointFormula(string formula)
		{
			// True when the formula contains "[ab_func_" in any letter case; false for null or
			// empty.
			return !string.IsNullOrEmpty(formula) && formula.IndexOf("[ab_func_", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public string Calculate(string formula, Item item)
		{
			if (string.IsNullOrWhiteSpace(formula))
			{
				return "";
			}
			// Without a ParentOf callback the parent is null, so every ABP bookmark resolves to ""
			// and ABP adds nothing to a count.
			Item parent = ParentOf != null ? ParentOf(item) : null;
			Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			// The value is trimmed and unquoted, so 'Open', "Open" and Open all count the same.
			string expression = CountValueRegex.Replace(formula, m =>
				FormulaEvaluator.Format((double)CountItems(item, parent, long.Parse(m.Groups[1].Value), m.Groups[3].Value, Unquote(m.Groups[2].Value.Trim()))));
			// A null match value makes CountItems count items whose field has any value.
			expression = CountRegex.Replace(expression, m =>
				FormulaEvaluator.Format((double)CountItems(item, parent, long.Parse(m.Groups[1].Value), m.Groups[2].Value, null)));

			expression = BookmarkRegex.Replace(expression, m =>
			{
				// The count grows with each match, so names stay unique across both bookmark
				// passes: the first bookmark gets __v0, the second __v1.
				string name = "__v" + variables.Count;
				variables[name] = ResolveBookmark(m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value.Trim(), m.Value, item, parent);
				// The padding keeps the name apart from its neighbours: "[AB_1]*2" becomes " __v0
				// *2".
				return " " + name + " ";
			});
			expression = OtherBookmarkRegex.Replace(expression, m =>
			{
				string name = "__v" + variables.Count;
				// A null callback result, or no callback, leaves the variable as "".
				variables[name] = ReplaceBookmark != null ? (ReplaceBookmark(m.Value, item, parent) ?? "") : "";
				return " " + name + " ";
			});

			return FormulaEvaluator.Format(FormulaEvaluator.Evaluate(expression, variables, UseDateTime));
		}

		private object ResolveBookmark(string relation, string name, string bookmark, Item item, Item parent)
		{
			long fieldID;
			// Only an integer name such as "15" counts as a field; "DocID", "Subject" and similar
			// names fall through to the callback unless a case below handles them.
			bool isField = long.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out fieldID);
			switch (relation)
			{
				case "AB":
					if (isField)
					{
						return ValueOf(item, fieldID);
					}
					if (name.Equals("DocID", StringComparison.OrdinalIgnoreCase))
					{
						return (double)item.DocID;
					}
					break;
				case "ABP":
					if (parent == null)
					{
						// A missing parent gives "" for any ABP bookmark, even a non-field one;
						// the callback is not asked.
						return "";
					}
					if (isField)
					{
						return ValueOf(parent, fieldID);
					}
					if (name.Equals("DocID", StringComparison.OrdinalIgnoreCase))
					{
						return (double)parent.DocID;
					}
					break;
				case "ABC":
					if (isField)
					{
						// One value per sub item of any template, in sub-item order.
						return SubItems(item, -1).Select(s => ValueOf(s, fieldID)).ToList();
					}
					break;
				case "ABR":
					// "12_34" means link field 12 and related field 34; any name other than
					// exactly two integer parts goes to the callback.
					string[] parts = name.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
					long linkFieldID, relatedFieldID;
					if (parts.Length == 2 && long.TryParse(parts[0], out linkFieldID) && long.TryParse(parts[1], out relatedFieldID))
					{
						return RelatedItems(item, linkFieldID).Select(s => ValueOf(s, relatedFieldID)).ToList();
					}
					break;
			}
			return ReplaceBookmark != null ? (ReplaceBookmark(bookmark, item, parent) ?? "") : "";
		}

		private object ValueOf(Item item, long fieldID)
		{
			if (item == null)
			{
				return "";
			}
			// When the FieldValueOf callback is set it decides the value; otherwise the stored
			// value is typed by RawValueOf.
			if (FieldValueOf != null)
			{
				return FieldValueOf(item, fieldID);
			}
			return RawValueOf(item, fieldID);
		}

		/// <summary>The stored value of a field: a number or a date when it reads as one, else its text.</summary>
		public static object RawValueOf(Item item, long fieldID)
		{
			if (item == null || item.FieldsValues == null)
			{
				return "";
			}
			// Only the first entry with that field ID is used.
			FieldValue fieldValue = item.FieldsValues.Find(fv => fv.FieldID == fieldID);
			if (fieldValue == null)
			{
				return "";
			}
			return Typed(fieldValue.Value, fieldValue.Key);
		}

		public static object Typed(string value, string key)
		{
			// Tried as a number, then as a date; the key is used only when the value is empty.
			// Value "" with key "3" gives 3.0, but value "abc" with key "3" gives "abc".
			string text = value ?? "";
			double number;
			if (FormulaEvaluator.TryNumber(text, out number))
			{
				return number;
			}
			DateTime date;
			if (FormulaEvaluator.TryDate(text, out date))
			{
				return date;
			}
			if (text.Length == 0 && !string.IsNullOrEmpty(key) && FormulaEvaluator.TryNumber(key, out number))
			{
				return number;
			}
			return text;
		}

		private static List<Item> SubItems(Item item, long templateID)
		{
			if (item == null || item.SubItems == null)
			{
				return new List<Item>();
			}
			// A negative template ID keeps every non-null sub item; otherwise only those whose
			// template has that ID.
			return item.SubItems.Where(s => s != null && (templateID < 0 || (s.Template != null && s.Template.ID == templateID))).ToList();
		}

		/// <summary>The items the item's link field names ("ext|docID||ext|docID"), read as PublishItem.ReturnIdsABR reads them.</summary>
		private static List<Item> RelatedItems(Item item, long linkFieldID)
		{
			List<Item> items = new List<Item>();
			FieldValue link = item != null && item.FieldsValues != null ? item.FieldsValues.Find(fv => fv.FieldID == linkFieldID) : null;
			if (link == null || string.IsNullOrEmpty(link.Value))
			{
				return items;
			}
			// Related items are loaded under the system principal with the Admin role.
			PrincipalItem system = new PrincipalItem { PrincipalID = (long)PrincipalConstContainer.SYSTEM, Role = UserRoleEnum.Admin.ToString() };
			foreach (string related in link.Value.Split(new[] { "||" }, StringSplitOptions.None))
			{
				// "ext|42||ext|57" loads items 42 and 57; a pair with no number after its first
				// "|", or an item GetItem can't return, is skipped.
				string[] arr = related.Split('|');
				long docID;
				Item relatedItem = arr.Length > 1 && long.TryParse(arr[1], out docID) ? WebModal.Modal.GetItem(system, system.PrincipalID, docID, true, -1) : null;
				if (relatedItem != null)
				{
					items.Add(relatedItem);
				}
			}
			return items;
		}

		private int CountItems(Item item, Item parent, long fieldID, string relations, string matchValue)
		{
			List<Item> items = new List<Item>();
			// Unknown relation names are ignored; ABP adds nothing when there is no parent.
			foreach (string part in relations.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string relation = part.Trim().ToUpperInvariant();
				if (relation == "AB")
				{
					items.Add(item);
				}
				else if (relation == "ABP")
				{
					if (parent != null)
					{
						items.Add(parent);
					}
				}
				else if (relation == "ABC")
				{
					items.AddRange(SubItems(item, -1));
				}
				else if (relation.StartsWith("ABR_"))
				{
					long linkFieldID;
					if (long.TryParse(relation.Substring(4), out linkFieldID))
					{
						items.AddRange(RelatedItems(item, linkFieldID));
					}
				}
			}

			int count = 0;
			// Distinct drops repeats, such as AB listed twice, so each item is counted once.
			foreach (Item counted in items.Distinct())
			{
				if (counted == null || counted.FieldsValues == null)
				{
					continue;
				}
				FieldValue fieldValue = counted.FieldsValues.Find(fv => fv.FieldID == fieldID);
				if (fieldValue == null)
				{
					continue;
				}
				if (matchValue == null)
				{
					// A field counts as having a value when either its Value or its Key is
					// non-empty.
					if (!string.IsNullOrEmpty(fieldValue.Value) || !string.IsNullOrEmpty(fieldValue.Key))
					{
						count++;
					}
				}
				else if (string.Equals(fieldValue.Value, matchValue, StringComparison.OrdinalIgnoreCase)
					|| (!string.IsNullOrEmpty(fieldValue.Key) && fieldValue.Key.Split(',').Any(k => string.Equals(k.Trim(), matchValue, StringComparison.OrdinalIgnoreCase))))
				{
					count++;
				}
			}
			return count;
		}

		private static string Unquote(string value)
		{
			// Only a matching pair of quotes is stripped; "'a\"" and a single quote character stay
			// as they are.
			if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
			{
				return value.Substring(1, value.Length - 2);
			}
			return value;
		}
	}
}
