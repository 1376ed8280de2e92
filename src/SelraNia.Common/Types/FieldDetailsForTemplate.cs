using System;

namespace SelraNia.Common.Types
{
	/// <summary>How a field is used in a template (TemplateLogic.AddFieldMulti, UpdateTemplateFieldsDetails).</summary>
	[Serializable]
	public class FieldDetailsForTemplate
	{
		public FieldDetailsForTemplate()
		{
			Enabled = true;
		}

		public long FieldID { get; set; }
		public bool Enabled { get; set; }
		public bool IsRequired { get; set; }
		public FieldUsageEnum Usage { get; set; }
		/// <summary>0: not a key field; otherwise its place among the key fields.</summary>
		public int IsKey { get; set; }
		public bool IsInfluencing { get; set; }

		public void Validate()
		{
			if (FieldID <= 0)
			{
				throw new ArgumentException("FieldDetailsForTemplate: FieldID must be positive (was " + FieldID + ").");
			}
			if (IsKey < 0)
			{
				throw new ArgumentException("FieldDetailsForTemplate: IsKey can't be negative (was " + IsKey + ").");
			}
		}
	}
}
