using System.Collections.Generic;
using System.Globalization;
using SelraNia.Common.ClientDataSets;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Common.Helpers
{
	/// <summary>A template's rule on who may change an item's dates besides its sender and creator.</summary>
	public static class AllowModifyDatesHelper
	{
		/// <summary>
		/// True when the rule allows it: the rule is on and either names no field, or the item's value of that field
		/// (a lookup or a number) is one of the rule's values.
		/// </summary>
		public static bool AllowModifyDatesCheck(AllowModifyDates rule, CDocDataSet item)
		{
			if (rule == null || !rule.Allow)
			{
				return false;
			}
			if (rule.Field <= 0)
			{
				return true;
			}
			if (item == null || rule.Values == null || rule.Values.Count == 0)
			{
				return false;
			}
			foreach (CDocDataSet.CustomFieldsRow row in item.CustomFields.Rows)
			{
				if (row.RowState == System.Data.DataRowState.Deleted || row.FieldID != rule.Field)
				{
					continue;
				}
				if (!row.IsIntValueNull() && rule.Values.Contains(row.IntValue))
				{
					return true;
				}
				if (!row.IsStringValueNull())
				{
					foreach (long id in CustomFieldHelper.ParseCSVString(row.StringValue))
					{
						if (rule.Values.Contains(id))
						{
							return true;
						}
					}
				}
			}
			return false;
		}
	}
}
