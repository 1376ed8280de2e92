/*
 * A serializable record of one activity change; the five-argument constructor fills every
 * property, the empty one leaves them at their defaults.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>One comment (activity) to add, change or delete in StandAloneLogic.ActivityBatchUpdate.</summary>
	[Serializable]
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

		public long ActivityID { get; set; }
		public long DocID { get; set; }
		public string Description { get; set; }
		public string RichDescription { get; set; }
		/// <summary>
		/// Create and ADD are the same value as Add, so either compares equal to it.
		/// </summary>
		public ActivityBatchAction Action { get; set; }
	}
}
