/*
 * Extra data of a rule: a field id, plus field type, message and notification type as text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class RuleExtra
	{
		public long FieldID { get; set; }
		public string FieldType { get; set; }
		public string MsgContent { get; set; }
		public string NotificationType { get; set; }
	}
}
