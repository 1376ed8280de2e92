using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ActivityBatchItem
	{
		public ActivityBatchItem()
		{
		}

		public ActivityBatchItem(long activityID, long docID, string description, string richDescription, ActivityBatchAction action)
		{
			ActivityID = activityID;
			DocID = docID;
			Description = description;
			RichDescription = richDescription;
			Action = action;
		}

		public ActivityBatchAction Action { get; set; }
		public long ActivityID { get; set; }
		public string Description { get; set; }
		public long DocID { get; set; }
		public string RichDescription { get; set; }
	}
}
