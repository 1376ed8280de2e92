/*
 * Plain wrapper with one MeetingMetaData property and no other state.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class MeetingData
	{
		public MeetingMetaData MeetingMetaData { get; set; }
	}
}
