/*
 * A template field that keeps its properties both as PropertiesJSON text and as a Properties
 * dictionary parsed on first use. GetProperty parses lazily and then reads through
 * FieldPropertiesHelper. SetProperty changes the dictionary and writes the JSON text back at once,
 * so the two forms stay in step.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class Field
	{
		public string CopyUser { get; set; }
		public long CreatedBy { get; set; }
		public string CreatedByName { get; set; }
		public int DataType { get; set; }
		public string Description { get; set; }
		public string Extra { get; set; }
		public long FieldID { get; set; }
		public string ForceComment { get; set; }
		public string Format { get; set; }
		public string GlobalData { get; set; }
		public string GridFormat { get; set; }
		public bool IsNumerator { get; set; }
		public bool IsPrivate { get; set; }
		public bool IsReadOnly { get; set; }
		public int ListID { get; set; }
		public List<LookupValue> LookupValues { get; set; }
		public string Name { get; set; }
		public long ParentID { get; set; }
		public Dictionary<string, object> Properties { get; set; }
		public string TooltipFormat { get; set; }
		public string PropertiesJSON { get; set; }

		public void ParsePropertiesJSON()
		{
			Properties = FieldPropertiesHelper.Parse(PropertiesJSON);
		}

		public string GetProperty(Enums.FieldPropertiesEnum property)
		{
			if (Properties == null)
			{
				// Parsing only when Properties is null means a later change to PropertiesJSON is
				// not seen until ParsePropertiesJSON runs again.
				ParsePropertiesJSON();
			}
			return FieldPropertiesHelper.Get(Properties, property.ToString());
		}

		public bool GetProperty(Enums.FieldPropertiesEnum property, bool defaultValue)
		{
			bool result;
			string value = GetProperty(property);
			// A missing value, or one that bool.TryParse rejects, gives the default: "yes" returns
			// defaultValue, while "True" returns true.
			return value != null && bool.TryParse(value, out result) ? result : defaultValue;
		}

		public void SetProperty(Enums.FieldPropertiesEnum property, string value)
		{
			if (Properties == null)
			{
				ParsePropertiesJSON();
			}
			Properties[property.ToString()] = value;
			PropertiesJSON = FieldPropertiesHelper.ToJSON(Properties);
		}
	}
}
