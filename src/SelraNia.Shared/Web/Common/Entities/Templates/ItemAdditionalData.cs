using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ItemAdditionalData
	{
		public string DataValue { get; set; }
		public long DocID { get; set; }
		public int FlowType { get; set; }
		public bool IsQuickDoc { get; set; }
		public string SplitToRecipients { get; set; }
	}
}
