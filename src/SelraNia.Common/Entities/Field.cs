/*
 * Exposes a custom field record as typed properties and works out which principals hold which
 * rights on it. Properties is an XML settings collection parsed once from the Properties column,
 * and SetProperty updates it and writes its XML back through Set. Rights come from the non-deleted
 * ABFieldRights rows: GetRight combines the rows that name the principal or any group holding it,
 * and HasRight and HasAnyRight test flags against that result. Lookup values are fetched from
 * LookupValueCache in sort order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>A custom field definition (the ABFields record, its rights and lookup values).</summary>
	public class Field : Entity
	{
		private SettingsCollection properties;

		public Field(FieldDataSet data) : base(data)
		{
		}

		protected FieldDataSet FieldData
		{
			get { return (FieldDataSet)Data; }
		}

		public long FieldID { get { return EntityID; } }
		public string Name { get { return Get("Name", string.Empty); } set { Set("Name", value); } }
		public string Description { get { return Get("Description", (string)null); } set { Set("Description", value); } }
		public FieldDataTypeEnum DataType { get { return Get("DataType", default(FieldDataTypeEnum)); } set { Set("DataType", value); } }
		public long OwnerID { get { return Get("OwnerID", 0L); } set { Set("OwnerID", value); } }
		public long ParentID { get { return Get("ParentID", 0L); } set { Set("ParentID", value); } }
		public long InheritsFrom { get { return Get("InheritsFrom", 0L); } set { Set("InheritsFrom", value); } }
		public long LookupParentID { get { return Get("LookupParentID", 0L); } set { Set("LookupParentID", value); } }
		public bool IsPrivate { get { return Get("IsPrivate", false); } set { Set("IsPrivate", value); } }
		public bool IsReadOnly { get { return Get("IsReadOnly", false); } set { Set("IsReadOnly", value); } }
		public bool IsNumerator { get { return Get("IsNumerator", false); } set { Set("IsNumerator", value); } }
		public bool ForceComment { get { return Get("ForceComment", false); } set { Set("ForceComment", value); } }
		public string Extra { get { return Get("Extra", (string)null); } set { Set("Extra", value); } }
		public string Format { get { return Get("Format", (string)null); } set { Set("Format", value); } }

		public SettingsCollection Properties
		{
			get
			{
				if (properties == null)
				{
					string xml = Get("Properties", (string)null);
					// Parsed on first access only; an empty or missing column gives an empty
					// collection.
					properties = string.IsNullOrEmpty(xml) ? new SettingsCollection() : new SettingsCollection(xml);
				}
				return properties;
			}
		}

		/// <summary>Reads a field property (section/key of Properties), converted to the default's type.</summary>
		public T GetProperty<T>(string section, string key, T defaultValue)
		{
			string value = Properties[section][key];
			// An empty value returns the default; parsing uses the invariant culture, so "1.5"
			// reads as 1.5 for a double in every locale, and only a FormatException falls back to
			// the default.
			if (string.IsNullOrEmpty(value))
				return defaultValue;
			try
			{
				Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
				if (target.IsEnum)
					return (T)Enum.Parse(target, value);
				return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				return defaultValue;
			}
		}

		public void SetProperty(string section, string key, object value)
		{
			Properties[section][key] = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
			// The whole collection is serialized and stored, so the Properties column matches the
			// cached collection.
			Set("Properties", Properties.ToXml());
		}

		public List<FieldRight> AccessRights
		{
			get
			{
				List<FieldRight> rights = new List<FieldRight>();
				if (FieldData != null)
					foreach (DataRow row in FieldData.ABFieldRights.Rows)
						if (row.RowState != DataRowState.Deleted)
							rights.Add(new FieldRight(row));
				return rights;
			}
		}

		public List<LookupValue> LookupValues
		{
			get
			{
				if (FieldData == null)
					return new List<LookupValue>();
				// Rows are ordered by SortOrder, with a DBNull order counting as 0, and the
				// resulting IDs are resolved through the lookup value cache.
				return LookupValueCache.GetLookupValues(FieldData.ABLookupValues.OrderBy(r => r["SortOrder"] == DBNull.Value ? 0L : r.SortOrder).Select(r => r.LookupID).ToArray());
			}
		}

		/// <summary>
		/// The rights the principal holds on the field, directly or through its groups (rights combine as flags).
		/// A field without any rights record is open to everyone; the owner holds every right.
		/// </summary>
		public FieldAccessRightsEnum GetRight(long principalID)
		{
			List<FieldRight> rights = AccessRights;
			if (rights.Count == 0 || principalID == OwnerID)
				return (FieldAccessRightsEnum)Enum.GetValues(typeof(FieldAccessRightsEnum)).Cast<object>().Aggregate(0, (acc, v) => acc | Convert.ToInt32(v));
			int granted = 0;
			List<long> principals = new List<long> { principalID };
			Principal principal = PrincipalCache.GetPrincipal(principalID);
			if (principal != null)
				principals.AddRange(principal.GetContainingGroups(true, false));
			foreach (FieldRight right in rights)
				if (principals.Contains(right.PrincipalID))
					granted |= Convert.ToInt32(right.AccessRight);
			return (FieldAccessRightsEnum)granted;
		}

		public bool HasRight(long principalID, FieldAccessRightsEnum right)
		{
			int wanted = Convert.ToInt32(right);
			// Every requested flag must be set, so asking for two flags when only one is granted
			// returns false.
			return (Convert.ToInt32(GetRight(principalID)) & wanted) == wanted;
		}

		public bool HasRight(Principal principal, FieldAccessRightsEnum right)
		{
			return principal != null && HasRight(principal.EntityID, right);
		}

		public bool HasAnyRight
		{
			get
			{
				CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
				// False when this thread has no session; otherwise any nonzero right of the
				// session's account counts.
				return session != null && Convert.ToInt32(GetRight(session.AccountID)) != 0;
			}
		}
	}
}
