/*
 * Carries one item between the server and the web client as JSON: its fields, recipients,
 * attachments, sub items and a free-text Properties dictionary. Every GetProperty and SetProperty
 * overload reads or writes that dictionary under the enum member's name. Simple values are stored
 * as invariant text and other values as JSON. Copy makes a deep copy by a JSON round trip, and
 * CopyDataFromItem uses it so that the lists it takes over are not shared with the source. ReCalc
 * derives TemplateID, OnTimeStatus and IsRead, walking sub items recursively, and the cleaning
 * methods rewrite Subject, Description and field values in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Shared.Web.Common.Entities
{
	// An item (document, task, meeting, ...) as the web client shows and edits it; travels as JSON.
	public class Item : ItemBase
	{
		/// <summary>
		/// Starts these lists empty so callers can add to them at once; Fields, ParentIDs,
		/// ItemUserInfo, AdditionalData and the other lists not set here stay null until assigned.
		/// </summary>
		public Item()
		{
			FieldsValues = new List<FieldValue>();
			ParentItems = new List<ParentItem>();
			SubItems = new List<Item>();
			Attachments = new List<Attachment>();
			TO = new List<IDNameItemWithStatus>();
			CC = new List<IDNameItem>();
			Properties = new Dictionary<string, string>();
			Rights = new List<IDNameItemWithAccessRight>();
			Activities = new List<SelraNia.Common.Entities.Activity>();
			Reminders = new List<SelraNia.Common.Types.Reminder>();
		}

		/// <summary>
		/// Template gets an empty name here; only its id is known at this point.
		/// </summary>
		public Item(long templateID)
			: this()
		{
			TemplateID = templateID;
			Template = new IDNameItem(templateID, "");
		}

		public List<SelraNia.Common.Entities.Activity> Activities { get; set; }
		public Dictionary<string, string> AdditionalData { get; set; }
		public long CurrentTreeNodeParentDocId { get; set; }
		public List<DocRightItem> DocCCItem { get; set; }
		public List<DocRightItem> DocFromItem { get; set; }
		public List<DocPrincipalsViewData> DocPrincipalsData { get; set; }
		public List<DocRightItem> DocToItem { get; set; }
		public List<FieldValue> Fields { get; set; }
		public ItemProperties ItemProperties { get; set; }
		public long OwnerID { get; set; }
		public long ParentDocID { get; set; }
		public long PerformingDelegateID { get; set; }
		public string Person { get; set; }
		public List<TopSql.ABTrackChange> TrackedFields { get; set; }
		public string UniqueValue { get; set; }
		public double? ActualWorkDuration { get; set; }
		public string AppearsIn { get; set; }
		public int ApprovalStep { get; set; }
		public List<Attachment> Attachments { get; set; }
		public List<IDNameItem> CC { get; set; }
		public int ChartType { get; set; }
		public IDNameItem CreatedBy { get; set; }
		public IDNameItem CreatedByDelegate { get; set; }
		public DateTime? CreatedOn { get; set; }
		public int CurrentApprovalStep { get; set; }
		public string Description { get; set; }
		public string DescriptionText { get; set; }
		public DateTime? DueDate { get; set; }
		public DateTime? EndDate { get; set; }
		public List<FieldValue> FieldsValues { get; set; }
		public IDNameItem Folder { get; set; }
		public IDNameItem From { get; set; }
		public bool IsDraft { get; set; }
		public bool IsRead { get; set; }
		public int ItemStatus { get; set; }
		public List<ItemUserInfo> ItemUserInfo { get; set; }
		public DateTime? ModifiedOn { get; set; }
		public int OnTimeStatus { get; set; }
		public DateTime? OriginalDueDate { get; set; }
		public List<long> ParentIDs { get; set; }
		public List<ParentItem> ParentItems { get; set; }
		public List<IDNameItemNested> PerformingDelegate { get; set; }
		public int Priority { get; set; }
		public Dictionary<string, string> Properties { get; set; }
		public DateTime? PublishedDate { get; set; }
		public string Reference { get; set; }
		public DateTime? ReminderAll { get; set; }
		public DateTime? ReminderMe { get; set; }
		public List<SelraNia.Common.Types.Reminder> Reminders { get; set; }
		public List<IDNameItemWithAccessRight> Rights { get; set; }
		public DateTime? ScheduledTo { get; set; }
		public DateTime? StartDate { get; set; }
		public DateTime? StatusDate { get; set; }
		public List<Item> SubItems { get; set; }
		public string SubItemsJSON { get; set; }
		public string Subject { get; set; }
		public List<IDNameItemWithStatus> TO { get; set; }
		public DateTime CurrentUtcOffset { get; set; }
		public int TStamp { get; set; }
		public long TemplateID { get; set; }
		public List<TopSql.ABTrackChange> TrackedFieldsData { get; set; }
		public string UserActualWorkDuration { get; set; }
		public List<UserStatus> UsersStatus { get; set; }

		// A property's raw text; the callers read it as a flag (bool) or as its text (string).
		public ItemPropertyValue GetProperty(ItemPropertiesEnum property)
		{
			return new ItemPropertyValue(GetProperty(property, (string)null));
		}

		/// <summary>
		/// A missing key gives defaultValue, and any parse or cast failure also gives defaultValue.
		/// Otherwise the type decides the path: strings come back as stored, enums are parsed
		/// ignoring case, and primitives, decimal and DateTime go through invariant
		/// Convert.ChangeType. Everything else is read as JSON. For example, "2" read as int gives
		/// 2, and "abc" read as int gives defaultValue. For int? the underlying int is parsed.
		/// </summary>
		public T GetProperty<T>(ItemPropertiesEnum property, T defaultValue)
		{
			string value = GetProperty(property, (string)null);
			if (value == null)
			{
				return defaultValue;
			}
			try
			{
				Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
				if (type == typeof(string))
				{
					return (T)(object)value;
				}
				if (type.IsEnum)
				{
					return (T)Enum.Parse(type, value, true);
				}
				if (type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime))
				{
					// SetProperty(object) writes a DateTime as a quoted JSON string, so a leading
					// quote means Json.NET reads it back.
					if (type == typeof(DateTime) && value.StartsWith("\"", StringComparison.Ordinal))
					{
						return JsonConvert.DeserializeObject<T>(value);
					}
					return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
				}
				return JsonConvert.DeserializeObject<T>(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		public bool GetProperty(ItemPropertiesEnum property, bool defaultValue)
		{
			string value = GetProperty(property, (string)null);
			bool result;
			// bool.TryParse accepts "True" or "false" in any case; any other text gives
			// defaultValue, as a missing key does.
			return value != null && bool.TryParse(value, out result) ? result : defaultValue;
		}

		public string GetProperty(ItemPropertiesEnum property, string defaultValue)
		{
			string value;
			// A key that was set to null is still found, so this returns null rather than
			// defaultValue; the typed overloads treat that null as missing.
			if (Properties != null && Properties.TryGetValue(property.ToString(), out value))
			{
				return value;
			}
			return defaultValue;
		}

		public void SetProperty(ItemPropertiesEnum property, string value)
		{
			// Creates the dictionary on first write, so setting a property never fails on a null
			// Properties, and a second write to the same key overwrites the first.
			if (Properties == null)
			{
				Properties = new Dictionary<string, string>();
			}
			Properties[property.ToString()] = value;
		}

		public void SetProperty(ItemPropertiesEnum property, object value)
		{
			// Strings, primitives and enums are stored as invariant text, with an enum stored by
			// its name and true stored as "True". Decimal and DateTime are not primitive, so they
			// take the JSON path.
			if (value == null || value is string || value.GetType().IsPrimitive || value is Enum)
			{
				SetProperty(property, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
			}
			else
			{
				SetProperty(property, JsonConvert.SerializeObject(value));
			}
		}

		public string GetCustomFieldValue(long fieldID)
		{
			// delegateID 0 takes the field's values of every principal.
			return GetCustomFieldValue(fieldID, 0);
		}

		// The shown value of a custom field of the item (several values comma separated); with fieldLabel the lookup
		// values are shown in their label of lang; htmlFormat encodes the value for HTML.
		public string GetCustomFieldValue(long fieldID, long delegateID, bool htmlFormat = false, TopSql.ABFieldsLabel fieldLabel = null, string lang = "he-IL")
		{
			if (FieldsValues == null)
			{
				return string.Empty;
			}
			// With a delegate, a value counts when it is shared (PrincipalID 0) or belongs to that
			// delegate; values of other principals are left out.
			List<FieldValue> values = FieldsValues.Where(f => f.FieldID == fieldID && (delegateID == 0 || f.PrincipalID == 0 || f.PrincipalID == delegateID)).ToList();
			if (values.Count == 0)
			{
				return string.Empty;
			}
			Dictionary<string, string> labels = GetValuesLabels(fieldLabel, lang);
			// Each value is shown by its label when one is found, and the results are joined with
			// ", ".
			string value = string.Join(", ", values.Select(v => LabelOf(v, labels)));
			// Encoding happens before the newlines become <br/>, so the inserted tags are not
			// escaped themselves.
			return htmlFormat ? WebUtility.HtmlEncode(value).Replace("\n", "<br/>") : value;
		}

		public bool IsInFrom(long principalID)
		{
			return From != null && From.ID == principalID;
		}

		public bool IsOpen()
		{
			// Completed and Closed share code 8, so one test covers both.
			return Status != (int)ItemStatusEnum.Completed && Status != (int)ItemStatusEnum.Cancelled && Status != (int)ItemStatusEnum.Closed && Status != (int)ItemStatusEnum.Draft;
		}

		public Item Copy()
		{
			return Copy(true, true);
		}

		// A deep copy (field values and sub items included). The callers don't show what the arguments ask: cached
		// items, split saves and exit points pass false and need the field values; GetItemInner serves the cached copy's sub items
		// to its showSubItems callers (clearing them itself otherwise), and SaveQuickDocSubItems caches Copy(false) after setting them.
		public Item Copy(bool first, bool second = true)
		{
			JsonSerializerSettings settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
			// Passing GetType() keeps the runtime subclass. Ignoring reference loops drops back
			// references instead of failing. Only what Json.NET serializes is copied.
			Item copy = (Item)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(this, settings), GetType(), settings);
			// Null lists are replaced with empty ones so callers of a copy can iterate without
			// checks.
			if (copy.SubItems == null)
			{
				copy.SubItems = new List<Item>();
			}
			if (copy.FieldsValues == null)
			{
				copy.FieldsValues = new List<FieldValue>();
			}
			return copy;
		}

		public void CopyDataFromItem(Item source)
		{
			CopyDataFromItem(source, false);
		}

		// Takes over the data of source (keeping this item's identity); with subItems also its sub items.
		public void CopyDataFromItem(Item source, bool subItems)
		{
			// A null source leaves this item unchanged.
			if (source == null)
			{
				return;
			}
			// Taking from a copy keeps this item from sharing lists with source. Members not
			// assigned below, such as CreatedOn, Rights and Activities, keep this item's values.
			Item copy = source.Copy(subItems, true);
			Subject = copy.Subject;
			Description = copy.Description;
			DescriptionText = copy.DescriptionText;
			Status = copy.Status;
			Priority = copy.Priority;
			DueDate = copy.DueDate;
			StartDate = copy.StartDate;
			EndDate = copy.EndDate;
			Reference = copy.Reference;
			TO = copy.TO;
			CC = copy.CC;
			From = copy.From;
			Folder = copy.Folder;
			Template = copy.Template;
			TemplateID = copy.TemplateID;
			DocType = copy.DocType;
			FieldsValues = copy.FieldsValues;
			Attachments = copy.Attachments;
			Properties = copy.Properties;
			// Without subItems, this item's own SubItems stay as they were.
			if (subItems)
			{
				SubItems = copy.SubItems;
			}
		}

		// Recalculates the values derived from the item's data.
		public void ReCalc()
		{
			// Fills TemplateID from Template only when TemplateID is still unset, so an id already
			// set wins.
			if (Template != null && TemplateID == 0)
			{
				TemplateID = Template.ID;
			}
			if (DueDate.HasValue && IsOpen())
			{
				// Compared with local DateTime.Now. For example, an in-progress item due before
				// now gets 1, while the same item once completed gets 0.
				OnTimeStatus = DueDate.Value < DateTime.Now ? 1 : 0;
			}
			else
			{
				OnTimeStatus = 0;
			}
			if (SubItems != null)
			{
				// Each non-null sub item is recalculated the same way, including its own sub items
				// and its personal info.
				foreach (Item subItem in SubItems)
				{
					if (subItem != null)
					{
						subItem.ReCalc();
					}
				}
			}
			ReCalcPersonalInfo();
		}

		// Recalculates the values that depend on the current user's info.
		public void ReCalcPersonalInfo()
		{
			if (ItemUserInfo != null && ItemUserInfo.Count > 0)
			{
				// IsRead becomes true only when every user info entry is read; a null or empty
				// ItemUserInfo leaves IsRead as it was.
				IsRead = ItemUserInfo.All(u => u.IsRead);
			}
		}

		public void ReplaceIllegalCharacters()
		{
			Subject = ReplaceIllegal(Subject);
			Reference = ReplaceIllegal(Reference);
			if (FieldsValues != null)
			{
				foreach (FieldValue value in FieldsValues)
				{
					value.Value = ReplaceIllegal(value.Value);
				}
			}
		}

		public void DecodeHtml(List<Field> fields)
		{
			Subject = Decode(Subject);
			Description = Decode(Description);
			if (FieldsValues == null)
			{
				return;
			}
			// A null list decodes every field value, while an empty list decodes none of them;
			// Subject and Description are decoded either way.
			HashSet<long> ids = fields == null ? null : new HashSet<long>(fields.Select(f => f.FieldID));
			foreach (FieldValue value in FieldsValues)
			{
				if (ids == null || ids.Contains(value.FieldID))
				{
					value.Value = Decode(value.Value);
				}
			}
		}

		public string ToJSON()
		{
			return Helpers.JSONHelper.ToJSON(this);
		}

		// ABFieldsLabel.ValuesLabels: lookup id -> JSON of language ("he_IL") -> label; the labels of lang by lookup id.
		private static Dictionary<string, string> GetValuesLabels(TopSql.ABFieldsLabel fieldLabel, string lang)
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			if (fieldLabel == null || string.IsNullOrEmpty(fieldLabel.ValuesLabels))
			{
				return result;
			}
			lang = lang == null ? "he_IL" : lang.Replace("-", "_");
			try
			{
				Dictionary<string, string> valuesLabels = JsonConvert.DeserializeObject<Dictionary<string, string>>(fieldLabel.ValuesLabels);
				foreach (KeyValuePair<string, string> pair in valuesLabels)
				{
					Dictionary<string, string> byLang = string.IsNullOrEmpty(pair.Value) ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(pair.Value);
					string label;
					if (byLang != null && byLang.TryGetValue(lang, out label))
					{
						result[pair.Key] = label;
					}
				}
			}
			catch (JsonException)
			{
			}
			return result;
		}

		private static string LabelOf(FieldValue value, Dictionary<string, string> labels)
		{
			string label;
			// A key list "5,7" with both keys labelled shows "Yes, No". If not every key is
			// labelled, the whole key is looked up as one. When no labels apply, the stored Value
			// is used, or "" when it is null.
			if (labels.Count > 0 && !string.IsNullOrEmpty(value.Key))
			{
				string[] keys = value.Key.Split(',');
				if (keys.All(k => labels.ContainsKey(k.Trim())))
				{
					return string.Join(", ", keys.Select(k => labels[k.Trim()]));
				}
				if (labels.TryGetValue(value.Key, out label))
				{
					return label;
				}
			}
			return value.Value ?? string.Empty;
		}

		private static string Decode(string value)
		{
			return string.IsNullOrEmpty(value) ? value : WebUtility.HtmlDecode(value);
		}

		private static string ReplaceIllegal(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}
			return new string(value.Where(c => c == '\t' || c == '\n' || c == '\r' || c >= ' ').ToArray()).Replace("\"", "”").Replace("'", "’");
		}
	}
}
