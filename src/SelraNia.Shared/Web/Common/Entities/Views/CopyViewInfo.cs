/*
 * Identifies source and target views, a field with a target lookup ID, a copy kind and an optional
 * start date.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class CopyViewInfo
	{
		public CopyItemsTypeEnum CopyItemsType { get; set; }
		public long FieldID { get; set; }
		public int FieldTargetLookupID { get; set; }
		public long SourceViewID { get; set; }
		public DateTime? StartDate { get; set; }
		public long TargetViewID { get; set; }
	}
}
