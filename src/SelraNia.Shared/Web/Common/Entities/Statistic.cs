using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class Statistic
	{
		public string AxisXField { get; set; }
		public string AxisYField { get; set; }
		public string Colors { get; set; }
		public long CreatedBy { get; set; }
		public DateTime? CreatedOn { get; set; }
		public bool IsDefaultColors { get; set; }
		public bool IsPublic { get; set; }
		public string Lang { get; set; }
		public string Name { get; set; }
		public string Properties { get; set; }
		public Views.ColumnItem.SectionEnum Section { get; set; }
		public string SeriesField { get; set; }
		public bool ShowLabels { get; set; }
		public bool ShowTotalColumn { get; set; }
		public string Sort { get; set; }
		public long StatisticID { get; set; }
		public Enums.StatisticTypeEnum StatisticType { get; set; }
		public long ViewID { get; set; }
		public string SortJSON { get; set; }
		public string PropertiesJSON { get; set; }
		public bool Active { get; set; }
		public bool IsSolutionsOnly { get; set; }

		// The statistic's sort (a SortItem) and properties (name -> value) come from the database as SortJSON and PropertiesJSON.
		public void ParseSort()
		{
			if (!string.IsNullOrEmpty(SortJSON))
			{
				Sort = SortJSON;
			}
		}

		public void ParsePropertiesJSON()
		{
			if (!string.IsNullOrEmpty(PropertiesJSON))
			{
				Properties = PropertiesJSON;
			}
		}

		public string GetProperty(Enums.StatisticPropertiesEnum property, string defaultValue)
		{
			if (string.IsNullOrEmpty(Properties))
			{
				return defaultValue;
			}
			Dictionary<string, string> properties;
			try
			{
				properties = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(Properties);
			}
			catch (Newtonsoft.Json.JsonException)
			{
				return defaultValue;
			}
			string value;
			return properties != null && properties.TryGetValue(property.ToString(), out value) && value != null ? value : defaultValue;
		}
	}
}
