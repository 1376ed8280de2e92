/*
 * Plain class holding the CDocDataSet items to update and a Link string.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class PublishMeetingData
	{
		public List<SelraNia.Common.ClientDataSets.CDocDataSet> ItemsToUpdate { get; set; }
		public string Link { get; set; }
	}
}
