using System;
using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities.Enums;

namespace SelraNia.Shared.Web.Common.Entities
{
	// The dashboard's last selection (period, doc type, delegate, template, dates, column sizes), kept in the "Save" cookie as JSON.
	public class SaveItem
	{
		public PeriodEnum Period { get; set; }
		public DocTypes DocType { get; set; }
		public long DelegateID { get; set; }
		public long TemplateID { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
		public int LastXDays { get; set; }
		public Dictionary<string, SlickColumn> ColumnsSizes { get; set; }

		public override string ToString()
		{
			return Helpers.JSONHelper.ToJSON(this);
		}
	}
}
