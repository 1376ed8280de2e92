using System;
using System.Collections.Generic;

namespace SelraNia.Common.Types
{
	/// <summary>
	/// One system setting as the admin console shows it: where it is (section, name), how it is described,
	/// the values it allows, and its value. IsDirty tells that the value changed after it was first read.
	/// </summary>
	[Serializable]
	public class SystemSettingsKey
	{
		private string value;
		private string originalValue;
		private bool hasValue;

		public SystemSettingsKey(string section, string name, string caption, string description, Dictionary<string, string> allowedValues)
		{
			Section = section;
			Name = name;
			Caption = caption;
			Description = description;
			AllowedValues = allowedValues ?? new Dictionary<string, string>();
		}

		public string Section { get; private set; }
		public string Name { get; private set; }
		public string Caption { get; private set; }
		public string Description { get; private set; }
		public Dictionary<string, string> AllowedValues { get; private set; }

		public string Value
		{
			get { return value; }
			set
			{
				if (!hasValue)
				{
					originalValue = value;
					hasValue = true;
				}
				this.value = value;
			}
		}

		public bool IsDirty
		{
			get { return hasValue && !string.Equals(originalValue, value, StringComparison.Ordinal); }
		}
	}
}
