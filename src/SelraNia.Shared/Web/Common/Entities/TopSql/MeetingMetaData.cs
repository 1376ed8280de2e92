using System;
using System.Collections.Generic;
using SelraNia.Common.ClientDataSets;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	// What the Word add-in sends with a meeting it publishes: the meeting's doc first, then its sub-docs,
	// and the ids of the sub-docs the user changed (null: all of them).
	public class MeetingMetaData
	{
		public List<CDocDataSet> Docs { get; set; }
		public List<long> DirtyDocs { get; set; }
		public long MeetingDocID { get; set; }
	}
}
