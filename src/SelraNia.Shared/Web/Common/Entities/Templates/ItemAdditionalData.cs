/*
 * Holds only data: extra data for one item by DocID, with a string value, a quick-doc flag, a
 * FlowType and a SplitItem.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ItemAdditionalData
	{
		public string DataValue { get; set; }
		public long DocID { get; set; }
		public SelraNia.Common.Types.FlowType FlowType { get; set; }
		public bool IsQuickDoc { get; set; }
		public SelraNia.Common.Types.SplitItem SplitToRecipients { get; set; }
	}
}
