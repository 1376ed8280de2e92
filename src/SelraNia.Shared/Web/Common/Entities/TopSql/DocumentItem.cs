/*
 * Plain class holding one item's CDocDataSet as Datasource, its ItemGuid and its meetings-publish
 * DocumentItemStatus.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class DocumentItem
	{
		public SelraNia.Common.ClientDataSets.CDocDataSet Datasource { get; set; }
		public string ItemGuid { get; set; }
		public SelraNia.Common.Meeting.MeetingsPublish.DocumentItemStatus Status { get; set; }
	}
}
