/*
 * Holds one section's settings as strings in a case-insensitive dictionary, converting on the way
 * in and out. Set turns an object into text in the invariant culture, dates in the sortable "s"
 * pattern and enums by name, and removes the key when given null. The As readers parse back with
 * invariant rules and return their default for a missing, null or unparseable key instead of
 * throwing. SettingsCollection writes the pairs out through Entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelraNia.Common.Types
{
	/// <summary>One named section of a SettingsCollection: string values by key (case-insensitive).</summary>
	[Serializable]
	public class SettingsSection : SelraNia.Common.Config.Section
	{
		private readonly string name;
		private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public SettingsSection(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
		}

		public int Count
		{
			get { return values.Count; }
		}

		public ICollection<string> Keys
		{
			get { return values.Keys; }
		}

		/// <summary>The value of key, or null when the section lacks it.</summary>
		public string this[string key]
		{
			get
			{
				string value;
				// A null or missing key gives null rather than an exception; the readers below
				// turn that into their defaults.
				return key != null && values.TryGetValue(key, out value) ? value : null;
			}
			// Assigning null here removes the key, because Set treats null as a delete.
			set { Set(key, value); }
		}

		public bool Contains(string key)
		{
			return key != null && values.ContainsKey(key);
		}

		public bool ContainsKey(string key)
		{
			return Contains(key);
		}

		public override void Set(string key, object value)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (value == null)
			{
				values.Remove(key);
				return;
			}
			if (value is DateTime)
			{
				// The "s" pattern has no fraction of a second and no offset. A date read back by
				// AsDate is therefore exact only to the second, with an Unspecified Kind.
				values[key] = ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
				return;
			}
			IFormattable formattable = value as IFormattable;
			// Numbers use the invariant culture, so 1.5 is stored as "1.5" whatever the thread's
			// culture. Enums and values that are not IFormattable take plain ToString, so an enum
			// is written by name and a bool as "True" or "False", which AsBool reads back.
			values[key] = formattable != null && !(value is Enum) ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
		}

		public bool Remove(string key)
		{
			return key != null && values.Remove(key);
		}

		public void Clear()
		{
			values.Clear();
		}

		public string AsString(string key)
		{
			return AsString(key, null);
		}

		public string AsString(string key, string defaultValue)
		{
			string value = this[key];
			return value ?? defaultValue;
		}

		public bool AsBool(string key)
		{
			return AsBool(key, false);
		}

		public bool AsBool(string key, bool defaultValue)
		{
			string value = this[key];
			// Empty text counts as missing and gives the default.
			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}
			value = value.Trim();
			bool result;
			if (bool.TryParse(value, out result))
			{
				return result;
			}
			// Besides true and false in any case, this accepts 1/yes/on and 0/no/off. For example,
			// " Yes " is trimmed and gives true, while "2" falls to the default.
			if (value == "1" || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("on", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			if (value == "0" || value.Equals("no", StringComparison.OrdinalIgnoreCase) || value.Equals("off", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			return defaultValue;
		}

		public int AsInt(string key)
		{
			return AsInt(key, 0);
		}

		public int AsInt(string key, int defaultValue)
		{
			int result;
			string value = this[key];
			// NumberStyles.Integer allows a sign but no thousands separator, so "1,000" gives the
			// default. A value past int range, such as "3000000000", gives the default too.
			return value != null && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
		}

		public long AsLong(string key)
		{
			return AsLong(key, 0L);
		}

		public long AsLong(string key, long defaultValue)
		{
			long result;
			string value = this[key];
			return value != null && long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
		}

		public double AsDouble(string key, double defaultValue)
		{
			double result;
			string value = this[key];
			// NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
			// separator. Under the invariant culture the decimal point must be '.'.
			return value != null && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
		}

		/// <summary>A date written in the invariant culture (or the current one); defaultValue when missing or not a date.</summary>
		public DateTime AsDate(string key, DateTime defaultValue)
		{
			string value = this[key];
			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}
			DateTime result;
			// The invariant attempt goes first, so text both cultures could read takes the
			// invariant meaning. Only text the invariant rules reject is tried under the current
			// culture.
			if (DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
				|| DateTime.TryParse(value.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out result))
			{
				return result;
			}
			return defaultValue;
		}

		/// <summary>
		/// Hands SettingsCollection the live dictionary for writing out; being internal, it is
		/// hidden from other assemblies, which use Keys and the indexer.
		/// </summary>
		internal IEnumerable<KeyValuePair<string, string>> Entries
		{
			get { return values; }
		}
	}
}
