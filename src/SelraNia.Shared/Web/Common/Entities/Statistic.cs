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
		public Dictionary<string, string> Properties { get; set; }
		public Views.ColumnItem.SectionEnum Section { get; set; }
		public string SeriesField { get; set; }
		public bool ShowLabels { get; set; }
		public bool ShowTotalColumn { get; set; }
		public SortItem Sort { get; set; }
		public long StatisticID { get; set; }
		public Enums.StatisticTypeEnum StatisticType { get; set; }
		public long ViewID { get; set; }
		public string SortJSON { get; set; }
		public string PropertiesJSON { get; set; }
		public bool Active { get; set; }
		public bool IsSolutionsOnly { get; set; }

		// The statistic's sort (a SortItem) and properties (name -> value) come from the database as SortJSON and PropertiesJSON;
		// SaveStatistic writes them back with JSONHelper.ToJSON, as SolutionsLogic reads ABStatistics' Sort and Properties.
		public void ParseSort()
		{
			if (!string.IsNullOrEmpty(SortJSON))
			{
				Sort = Newtonsoft.Json.JsonConvert.DeserializeObject<SortItem>(SortJSON);
			}
		}

		public void ParsePropertiesJSON()
		{
			if (!string.IsNullOrEmpty(PropertiesJSON))
			{
				try
				{
					Properties = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(PropertiesJSON);
				}
				catch (Newtonsoft.Json.JsonException)
				{
					// properties that don't parse give the defaults, as GetProperty gave them
				}
			}
		}

		public string GetProperty(Enums.StatisticPropertiesEnum property, string defaultValue)
		{
			string value;
			return Properties != null && Properties.TryGetValue(property.ToString(), out value) && value != null ? value : defaultValue;
		}
	}
}
