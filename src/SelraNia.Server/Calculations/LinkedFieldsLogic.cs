using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations
{
	/// <summary>
	/// Link fields that lead other link fields. A link field keeps "text|docID" pairs separated by "||"
	/// (RefreshLinkFieldHandler, FieldValue.FormattedKeyForLinkField); its Format lists the fields it leads as
	/// "LinkFieldsLed":"id,id" (SolutionsLogic.ReplaceLinkedFieldIDs). When an item is saved (ServerWebModal, after a new
	/// item got its DocID), every linked item of the hierarchy at hand (itemsDic) that has a led field gets the link back
	/// to the item in that field, its text made by the bookmarks of the link format ([AB_DocID] - [AB_Subject]).
	/// The items changed are returned by DocID; reCalculatedHistoryFields ("docID_fieldID") keeps a field from being set twice.
	/// </summary>
	public class LinkedFieldsLogic
	{
		public const string DefaultLinkFormat = "[AB_DocID] - [AB_Subject]";
		private const string LedKey = "LinkFieldsLed\":\"";
		private const string PairSeparator = "||";

		private readonly TemplatesFields templates;
		private readonly ReplaceBookmarkValues replaceBookmarkValues;

		public LinkedFieldsLogic(TemplatesFields templates, ReplaceBookmarkValues replaceBookmarkValues)
		{
			this.templates = templates;
			this.replaceBookmarkValues = replaceBookmarkValues;
		}

		public Dictionary<long, LinkedFieldsItem> CalculateItems(Item item, List<Field> linkedFields, ref Dictionary<long, Item> itemsDic, ref HashSet<string> reCalculatedHistoryFields)
		{
			Dictionary<long, LinkedFieldsItem> result = new Dictionary<long, LinkedFieldsItem>();
			if (item == null || item.FieldsValues == null || templates == null || templates.FieldsDic == null)
			{
				return result;
			}
			if (itemsDic == null)
			{
				itemsDic = new Dictionary<long, Item>();
			}
			if (reCalculatedHistoryFields == null)
			{
				reCalculatedHistoryFields = new HashSet<string>();
			}
			Log.GetLog().DebugFormat("Entering LinkedFieldsLogic.CalculateItems, docID: {0}", item.DocID);

			HashSet<long> fieldsToCheck = linkedFields != null ? new HashSet<long>(linkedFields.Select(f => f.FieldID)) : null;
			Item parentItem = GetParent(item, itemsDic);
			string linkText = null;

			foreach (FieldValue fieldValue in item.FieldsValues.ToList())
			{
				if (fieldsToCheck != null && !fieldsToCheck.Contains(fieldValue.FieldID))
				{
					continue;
				}
				Field field;
				if (!templates.FieldsDic.TryGetValue(fieldValue.FieldID, out field) || field.DataType != (int)FieldDataTypeEnum.Link)
				{
					continue;
				}
				List<long> ledFieldIDs = GetLedFieldIDs(field.Format);
				if (ledFieldIDs.Count == 0)
				{
					continue;
				}

				foreach (long linkedDocID in GetLinkedDocIDs(fieldValue))
				{
					Item linkedItem;
					if (linkedDocID == item.DocID || !itemsDic.TryGetValue(linkedDocID, out linkedItem) || linkedItem == null || linkedItem.Template == null)
					{
						continue;
					}
					foreach (long ledFieldID in ledFieldIDs)
					{
						if (templates.GetFieldsRelation(linkedItem.Template.ID, ledFieldID) == null)
						{
							continue;
						}
						string historyKey = linkedItem.DocID + "_" + ledFieldID;
						if (reCalculatedHistoryFields.Contains(historyKey))
						{
							continue;
						}
						reCalculatedHistoryFields.Add(historyKey);

						if (linkText == null)
						{
							linkText = replaceBookmarkValues != null ? replaceBookmarkValues(DefaultLinkFormat, item, parentItem, true) : item.DocID.ToString();
						}
						if (AddLink(linkedItem, ledFieldID, linkText, item.DocID))
						{
							LinkedFieldsItem changed;
							if (!result.TryGetValue(linkedItem.DocID, out changed))
							{
								changed = new LinkedFieldsItem(linkedItem);
								result[linkedItem.DocID] = changed;
							}
							changed.FieldIDs.Add(ledFieldID);
							Log.GetLog().DebugFormat("LinkedFieldsLogic: item {0} field {1} links back to item {2}", linkedItem.DocID, ledFieldID, item.DocID);
						}
					}
				}
			}

			Log.GetLog().DebugFormat("Exiting LinkedFieldsLogic.CalculateItems, changed items: {0}", result.Count);
			return result;
		}

		private static Item GetParent(Item item, Dictionary<long, Item> itemsDic)
		{
			if (item.ParentItems == null || item.ParentItems.Count == 0)
			{
				return null;
			}
			Item parent;
			return itemsDic.TryGetValue(item.ParentItems[0].DocID, out parent) ? parent : null;
		}

		// "text|docID||text|docID": the doc IDs, in order, once each
		private static List<long> GetLinkedDocIDs(FieldValue fieldValue)
		{
			List<long> ids = new List<long>();
			string source = string.IsNullOrEmpty(fieldValue.Key) ? fieldValue.Value : fieldValue.Key;
			if (string.IsNullOrEmpty(source))
			{
				return ids;
			}
			foreach (string pair in source.Split(new string[] { PairSeparator }, StringSplitOptions.RemoveEmptyEntries))
			{
				int index = pair.LastIndexOf('|');
				long docID;
				if (index >= 0 && long.TryParse(pair.Substring(index + 1), out docID) && docID > 0 && !ids.Contains(docID))
				{
					ids.Add(docID);
				}
			}
			return ids;
		}

		// the IDs in the field format's "LinkFieldsLed":"id,id"
		private static List<long> GetLedFieldIDs(string format)
		{
			List<long> ids = new List<long>();
			if (string.IsNullOrEmpty(format))
			{
				return ids;
			}
			int start = format.IndexOf(LedKey, StringComparison.Ordinal);
			if (start < 0)
			{
				return ids;
			}
			start += LedKey.Length;
			int end = format.IndexOf('"', start);
			string list = end >= 0 ? format.Substring(start, end - start) : format.Substring(start);
			foreach (string part in list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				long id;
				if (long.TryParse(part.Trim(), out id) && !ids.Contains(id))
				{
					ids.Add(id);
				}
			}
			return ids;
		}

		// adds "text|docID" to the item's value of the field unless that doc is linked already; true if the value changed
		private static bool AddLink(Item item, long fieldID, string text, long docID)
		{
			if (item.FieldsValues == null)
			{
				item.FieldsValues = new List<FieldValue>();
			}
			FieldValue fieldValue = item.FieldsValues.FirstOrDefault(f => f.FieldID == fieldID);
			if (fieldValue == null)
			{
				fieldValue = new FieldValue { DocID = item.DocID, FieldID = fieldID };
				item.FieldsValues.Add(fieldValue);
			}
			if (GetLinkedDocIDs(fieldValue).Contains(docID))
			{
				return false;
			}
			string pair = (text ?? string.Empty).Replace("|", " ") + "|" + docID;
			string current = string.IsNullOrEmpty(fieldValue.Key) ? fieldValue.Value : fieldValue.Key;
			string value = string.IsNullOrEmpty(current) ? pair : current + PairSeparator + pair;
			fieldValue.Key = value;
			fieldValue.Value = value;
			return true;
		}
	}
}
