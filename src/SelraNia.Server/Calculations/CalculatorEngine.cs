using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations
{
	/// <summary>
	/// Recalculates the calculated fields of an item hierarchy before it is saved: first the sub items' own
	/// calculated fields, then the asked fields of the item (which may read its sub items through [ABC_…]),
	/// and the stored items it influences. Returns the items whose values changed. Fields set by hand (IsManualCalc) keep their value.
	/// </summary>
	public class CalculatorEngine
	{
		/// <summary>
		/// Upper bound on passes; a chain of calculated fields deeper than this may not settle in
		/// one call.
		/// </summary>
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

		/// <summary>
		/// Recalculates the hierarchy of item: its sub items (those in memory, or its stored ones when subItemsByDB),
		/// then the fields asked and the calculated fields that read them, then the sub items again that read the
		/// item through [ABP_…]. [ABP_…] of the item reads its stored parent. With handleInfluencing the item first
		/// gets the values its influencing fields bring (the template's influencing mapping), and the stored parents
		/// whose calculated fields read the item's fields ([ABC_…], [ABR_…], the template's CalculatedFieldsRelations)
		/// are recalculated up the tree: the changed ones are returned, as the items the caller saves beside the hierarchy.
		/// A calculated user field with CopyUser copies its users into the item's TO or CC.
		/// </summary>
		public List<Item> GetCalculatedItems(Item item, List<long> fieldIDs, bool handleInfluencing, bool subItemsByDB)
		{
			List<Item> changedItems = new List<Item>();
			if (item == null || templates == null || templates.FieldsRelationsDic == null)
			{
				return changedItems;
			}
			Log.GetLog().DebugFormat("Entering CalculatorEngine.GetCalculatedItems, docID: {0}, fields: {1}, handleInfluencing: {2}, subItemsByDB: {3}", item.DocID, fieldIDs != null ? string.Join(",", fieldIDs) : "", handleInfluencing, subItemsByDB);
			// Without a principal the delegate ID is 1.
			long delegateID = principal != null ? principal.PrincipalID : 1;

			if (handleInfluencing)
			{
				ApplyInfluencingFields(item, delegateID);
			}

			List<Item> memorySubItems = item.SubItems;
			if (subItemsByDB && item.DocID > 0)
			{
				Item stored = LoadItem(item.DocID, true);
				// When the stored item cannot be read, the item has no sub items for this run.
				item.SubItems = stored != null && stored.SubItems != null ? stored.SubItems : new List<Item>();
			}
			try
			{
				Dictionary<Item, Item> parents = new Dictionary<Item, Item>();
				// The stored parent is read only when influencing is handled or the item's own
				// formulas mention ABP.
				Item parent = handleInfluencing || ReadsParent(item) ? LoadParent(item) : null;
				if (parent != null)
				{
					parents[item] = parent;
				}

				List<Item> subItems = item.SubItems != null ? item.SubItems.Where(s => s != null).ToList() : new List<Item>();
				foreach (Item subItem in subItems)
				{
					// Maps each sub item to the item in memory, so a sub item's [ABP_…] reads the
					// item's current values rather than stored ones.
					parents[subItem] = item;
					if (CalculateFields(subItem, parents, CalculatedFieldIDs(subItem)))
					{
						changedItems.Add(subItem);
					}
				}

				// With fields asked, only those and the fields that read them are calculated;
				// otherwise every calculated field of the template is.
				List<long> itemFieldIDs = fieldIDs != null && fieldIDs.Count > 0 ? WithAffectedFields(item, fieldIDs) : CalculatedFieldIDs(item);
				bool itemChanged = CalculateFields(item, parents, itemFieldIDs);
				if (itemChanged)
				{
					// Sub items whose formulas mention ABP read the item's values, so they are
					// recalculated after the item changed; the first round saw the old values.
					foreach (Item subItem in subItems.Where(s => ReadsParent(s)))
					{
						if (CalculateFields(subItem, parents, CalculatedFieldIDs(subItem)) && !changedItems.Contains(subItem))
						{
							changedItems.Add(subItem);
						}
					}
					// With subItemsByDB the item itself is not returned; otherwise it goes first,
					// ahead of its sub items.
					if (!subItemsByDB)
					{
						changedItems.Insert(0, item);
					}
				}

				if (handleInfluencing)
				{
					// Tracking the DocIDs already walked stops the climb if the parent chain loops
					// back, including back to the item itself.
					HashSet<long> visited = new HashSet<long> { item.DocID };
					Item child = item;
					while (parent != null && !visited.Contains(parent.DocID) && AffectsParent(child, parent))
					{
						visited.Add(parent.DocID);
						// The freshly loaded parent still holds the child as stored. Swapping in
						// the in-memory child lets the parent's [ABC_…] and [ABR_…] fields read
						// the new values.
						ReplaceSubItem(parent, child);
						Item grandParent = LoadParent(parent);
						if (grandParent != null)
						{
							parents[parent] = grandParent;
						}
						// The climb stops at the first parent whose fields do not change, so
						// ancestors above it are neither recalculated nor returned.
						if (!CalculateFields(parent, parents, CalculatedFieldIDs(parent)))
						{
							break;
						}
						changedItems.Add(parent);
						child = parent;
						parent = grandParent;
					}
				}
			}
			finally
			{
				// Restores the caller's sub items even when a calculation throws; the stored ones
				// were swapped in only for this run.
				item.SubItems = memorySubItems;
			}

			Log.GetLog().DebugFormat("Exiting CalculatorEngine.GetCalculatedItems, changed items: {0}", string.Join(",", changedItems.Select(i => i.DocID)));
			return changedItems;
		}

		/// <summary>The fields asked and, again and again, the calculated fields of the item's template that read them ([AB_…]).</summary>
		private List<long> WithAffectedFields(Item item, List<long> fieldIDs)
		{
			List<long> result = new List<long>(fieldIDs);
			if (item.Template == null || templates.CalculatedFieldsRelations == null)
			{
				return result;
			}
			// The bound is read on every iteration, so fields appended below are expanded too. The
			// Contains check keeps each field once and ends the loop on cycles. Asked [10] with AB
			// relations 10→20 and 20→30 gives [10, 20, 30].
			for (int i = 0; i < result.Count; i++)
			{
				long fieldID = result[i];
				foreach (ABCalculatedFieldsRelation relation in templates.CalculatedFieldsRelations.Where(r => r.TemplateID == item.Template.ID && r.Relation == "AB" && r.AffectingField == fieldID && r.AffectedField.HasValue))
				{
					if (!result.Contains(relation.AffectedField.Value))
					{
						result.Add(relation.AffectedField.Value);
					}
				}
			}
			return result;
		}

		/// <summary>Whether a calculated field of the parent's template reads the child's fields through [ABC_…] or [ABR_…].</summary>
		private bool AffectsParent(Item child, Item parent)
		{
			if (parent.Template == null || child.Template == null || templates.CalculatedFieldsRelations == null)
			{
				return false;
			}
			return templates.CalculatedFieldsRelations.Any(r => r.TemplateID == parent.Template.ID && (r.Relation == "ABC" || (r.Relation != null && r.Relation.StartsWith("ABR_", StringComparison.Ordinal))) &&
				templates.FieldsRelationsDic.ContainsKey(child.Template.ID + "_" + r.AffectingField));
		}

		private bool ReadsParent(Item item)
		{
			return item.Template != null && templates.FieldRelations != null && templates.FieldRelations.Any(r => r.TemplateID == item.Template.ID && r.Enabled &&
				!string.IsNullOrEmpty(r.Formula) && r.Formula.IndexOf("ABP", StringComparison.OrdinalIgnoreCase) >= 0);
		}

		private static void ReplaceSubItem(Item parent, Item child)
		{
			if (parent.SubItems == null)
			{
				parent.SubItems = new List<Item>();
			}
			// Matched by DocID, since the parent was loaded separately and holds different
			// objects.
			int index = parent.SubItems.FindIndex(s => s != null && s.DocID == child.DocID);
			if (index >= 0)
			{
				parent.SubItems[index] = child;
			}
			else
			{
				parent.SubItems.Add(child);
			}
		}

		/// <summary>The stored parent of an item (its first parent, with its sub items), as an administrator reads it.</summary>
		private Item LoadParent(Item item)
		{
			ParentItem parentItem = item.ParentItems != null ? item.ParentItems.FirstOrDefault(p => p != null && p.DocID > 0) : null;
			return parentItem != null ? LoadItem(parentItem.DocID, true) : null;
		}

		private static Item LoadItem(long docID, bool showSubItems)
		{
			try
			{
				// Items are read with principal 1 in the administrator role, not with the caller's
				// principal.
				PrincipalItem admin = new PrincipalItem() { PrincipalID = 1, Role = Shared.Web.Common.Entities.Enums.UserRoleEnum.ADMIN.ToString() };
				return WebModal.Modal.GetItem(admin, 1, docID, showSubItems);
			}
			catch (Exception ex)
			{
				// A failed read is logged and gives null, which callers take as no parent or no
				// stored sub items.
				Log.GetLog().Error("CalculatorEngine: reading item " + docID + " failed", ex);
				return null;
			}
		}

		/// <summary>The values the item's influencing fields bring from the influencing tables, when its template (GetFullTemplate) has such fields.</summary>
		private void ApplyInfluencingFields(Item item, long delegateID)
		{
			if (item.Template == null || item.Template.ID <= 0 || delegates.GetFullTemplate == null)
			{
				return;
			}
			FullTemplate template = delegates.GetFullTemplate(delegateID, item.Template.ID);
			if (template != null && template.FieldRelations != null && template.FieldRelations.Any(r => r.IsInfluencing))
			{
				ItemModal.Modal.UpdateInfluencingFieldsValuesToItem(item, principal ?? new PrincipalItem() { PrincipalID = delegateID });
			}
		}

		/// <summary>
		/// A calculated user field whose field copies its users (Field.CopyUser "TO", "CC" or {Field, When, RemoveUsers},
		/// When 1 on a new item, 2 on an existing one, as FieldUpdate reads it) puts them into the item's TO or CC.
		/// </summary>
		private void CopyUsers(Item item, Field field, string oldKey, string newKey)
		{
			if (field == null || field.DataType != (int)FieldDataTypeEnum.MultiUsers || string.IsNullOrEmpty(field.CopyUser))
			{
				return;
			}
			// A plain "TO" or "CC" copies on both new and existing items; anything else is read as
			// JSON.
			CopyUser copyUser = field.CopyUser == "TO" || field.CopyUser == "CC" ? new CopyUser { Field = field.CopyUser, When = new List<int> { 1, 2 } } : JSONHelper.ToObject<CopyUser>(field.CopyUser);
			// A DocID above zero counts as an existing item (2), otherwise as new (1).
			if (copyUser == null || copyUser.When == null || !copyUser.When.Contains(item.DocID > 0 ? 2 : 1))
			{
				return;
			}
			List<long> newIDs = ParseIDs(newKey);
			// Users are dropped only with RemoveUsers: old "3,5" and new "5,7" remove 3 and add 7,
			// unless 7 is already there.
			List<long> removed = copyUser.RemoveUsers == true ? ParseIDs(oldKey).Where(id => !newIDs.Contains(id)).ToList() : new List<long>();
			if (copyUser.Field == "TO" && delegates.GetToUsers != null)
			{
				item.TO = (item.TO ?? new List<IDNameItemWithStatus>()).Where(t => !removed.Contains(t.ID)).ToList();
				List<long> added = newIDs.Where(id => !item.TO.Any(t => t.ID == id)).ToList();
				if (added.Count > 0)
				{
					item.TO.AddRange(delegates.GetToUsers(added));
				}
			}
			else if (copyUser.Field == "CC" && delegates.GetCcUsers != null)
			{
				item.CC = (item.CC ?? new List<IDNameItem>()).Where(c => !removed.Contains(c.ID)).ToList();
				List<long> added = newIDs.Where(id => !item.CC.Any(c => c.ID == id)).ToList();
				if (added.Count > 0)
				{
					item.CC.AddRange(delegates.GetCcUsers(added));
				}
			}
		}

		private static List<long> ParseIDs(string key)
		{
			List<long> ids = new List<long>();
			// Parts that are not numbers are skipped: " 4, x,5" gives [4, 5].
			foreach (string part in (key ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				long id;
				if (long.TryParse(part.Trim(), out id))
				{
					ids.Add(id);
				}
			}
			return ids;
		}

		private List<long> CalculatedFieldIDs(Item item)
		{
			if (item.Template == null || templates.FieldRelations == null)
			{
				return new List<long>();
			}
			long templateID = item.Template.ID;
			// Distinct, so a field with more than one enabled formula relation is calculated once
			// per pass.
			return templates.FieldRelations
				.Where(r => r.TemplateID == templateID && r.Enabled && !string.IsNullOrWhiteSpace(r.Formula))
				.Select(r => r.FieldID)
				.Distinct()
				.ToList();
		}

		/// <summary>
		/// Calculates the fields of one item, again while a pass still changes a value (fields that read other calculated fields).
		/// </summary>
		private bool CalculateFields(Item item, Dictionary<Item, Item> parents, List<long> fieldIDs)
		{
			bool changed = false;
			if (item.Template == null || fieldIDs == null || fieldIDs.Count == 0)
			{
				return false;
			}
			// Repeats while a pass changes something, so a field reading another calculated field
			// settles. After MaxPasses passes the values are kept as they stand, even if still
			// changing.
			for (int pass = 0; pass < MaxPasses; pass++)
			{
				bool passChanged = false;
				foreach (long fieldID in fieldIDs)
				{
					FieldsRelation relation;
					// The formula comes from FieldsRelationsDic, and an ID without an entry there
					// is skipped.
					if (!templates.FieldsRelationsDic.TryGetValue(item.Template.ID + "_" + fieldID, out relation) || string.IsNullOrWhiteSpace(relation.Formula))
					{
						continue;
					}
					if (item.FieldsValues == null)
					{
						item.FieldsValues = new List<FieldValue>();
					}
					FieldValue fieldValue = item.FieldsValues.Find(fv => fv.FieldID == fieldID);
					// A value set by hand is never overwritten.
					if (fieldValue != null && fieldValue.IsManualCalc == true)
					{
						continue;
					}

					string value;
					try
					{
						value = Calculate(item, parents, fieldID, relation.Formula);
					}
					catch (Exception ex)
					{
						Log.GetLog().Error("CalculatorEngine: calculating field " + fieldID + " of item " + item.DocID + " failed, formula: " + relation.Formula, ex);
						// A failing formula leaves the field's value as it was, and the other
						// fields still run.
						continue;
					}

					string key = value;
					Field field = templates.Fields != null ? templates.Fields.Find(f => f.FieldID == fieldID) : null;
					if (field != null && field.LookupValues != null && field.LookupValues.Count > 0)
					{
						// A result matching a lookup value by key or by text is stored as that
						// lookup's ID with its display text.
						var lookupValue = field.LookupValues.Find(lv => lv.Key == value || lv.Value == value);
						if (lookupValue != null)
						{
							key = lookupValue.ID.ToString();
							value = lookupValue.Value;
						}
					}

					// Taken before the value is overwritten, so CopyUsers can tell which users
					// were removed.
					string oldKey = fieldValue != null ? fieldValue.Key : null;
					if (fieldValue == null)
					{
						item.FieldsValues.Add(new FieldValue { FieldID = fieldID, Key = key, Value = value });
						passChanged = true;
						CopyUsers(item, field, oldKey, key);
					}
					else if (fieldValue.Value != value || fieldValue.Key != key)
					{
						fieldValue.Key = key;
						fieldValue.Value = value;
						passChanged = true;
						CopyUsers(item, field, oldKey, key);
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

		private string Calculate(Item item, Dictionary<Item, Item> parents, long fieldID, string formula)
		{
			Item parent;
			// An item without an entry, such as the top item when no parent was read, has a null
			// parent.
			parents.TryGetValue(item, out parent);
			if (FormulaResolver.IsExitPointFormula(formula))
			{
				long delegateID = principal != null ? principal.PrincipalID : 1;
				// Exit point formulas skip the resolver; without a delegate for them the result is
				// "0".
				return delegates.GetCalculatedValueFromExitPoint != null ? delegates.GetCalculatedValueFromExitPoint(delegateID, fieldID, item, formula) : "0";
			}
			FormulaResolver resolver = new FormulaResolver
			{
				UseDateTime = useDateTime,
				ParentOf = it => { Item p; return it != null && parents.TryGetValue(it, out p) ? p : null; },
				FieldValueOf = (it, id) =>
				{
					object value = FormulaResolver.RawValueOf(it, id);
					string text = value as string;
					// Only text holding '<' goes through StripHtml before a formula sees it.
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
