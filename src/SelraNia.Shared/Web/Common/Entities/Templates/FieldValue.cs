/*
 * Holds one field's value on an item for one principal, with its properties kept both as JSON text
 * and as a parsed dictionary. GetProperty parses the JSON lazily on first use, and
 * EncodeProperties writes the dictionary back. FormattedKeyForLinkField renders a link field's
 * stored pairs as display text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class FieldValue
	{
		public long DocID { get; set; }
		public long FieldID { get; set; }
		public bool IsManualCalc { get; set; }
		public string Key { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
		public Dictionary<string, object> Properties { get; set; }
		public string PropertiesJSON { get; set; }
		public string Value { get; set; }

		public void ParsePropertiesJSON()
		{
			Properties = FieldPropertiesHelper.Parse(PropertiesJSON);
		}

		public void EncodeProperties()
		{
			// A null or empty dictionary leaves the existing JSON as it is, so removing every
			// property does not clear PropertiesJSON.
			PropertiesJSON = Properties == null || Properties.Count == 0 ? PropertiesJSON : FieldPropertiesHelper.ToJSON(Properties);
		}

		public string GetProperty(Enums.FieldPropertiesEnum property)
		{
			if (Properties == null)
			{
				ParsePropertiesJSON();
			}
			return FieldPropertiesHelper.Get(Properties, property.ToString());
		}

		// A link field keeps "text|id" pairs separated by "||"; the formatted value is the texts, comma separated.
		public string FormattedKeyForLinkField()
		{
			string source = string.IsNullOrEmpty(Key) ? Value : Key;
			if (string.IsNullOrEmpty(source))
			{
				return string.Empty;
			}
			List<string> texts = new List<string>();
			foreach (string part in source.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries))
			{
				// Example: "Plan|12||Budget|40" gives "Plan, Budget"; a part with no '|' is kept
				// whole.
				texts.Add(part.Split('|')[0]);
			}
			return string.Join(", ", texts);
		}
	}
}
