/*
 * Result of a meeting publish: the updated doc data sets and an OptimisticLockingMessage.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class PublishMeetingReturnData
	{
		public PublishMeetingReturnData()
		{
		}

		/// <summary>
		/// Stores the given list itself, not a copy; OptimisticLockingMessage stays null.
		/// </summary>
		public PublishMeetingReturnData(List<SelraNia.Common.ClientDataSets.CDocDataSet> updatedDocs)
		{
			UpdatedDocs = updatedDocs;
		}

		public string OptimisticLockingMessage { get; set; }
		public List<SelraNia.Common.ClientDataSets.CDocDataSet> UpdatedDocs { get; set; }
	}
}
