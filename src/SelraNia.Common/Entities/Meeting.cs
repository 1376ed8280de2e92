/*
 * Adds meeting values such as agenda, minute taker and dates to the Doc entity.
 */
using System;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>A meeting item.</summary>
	public class Meeting : Doc
	{
		public Meeting(DocDataSet data) : base(data)
		{
		}

		public string Agenda { get { return Get("Agenda", (string)null); } set { Set("Agenda", value); } }
		public string Scratchpad { get { return Get("Scratchpad", (string)null); } set { Set("Scratchpad", value); } }
		public long MinutedBy { get { return Get("MinutedBy", 0L); } set { Set("MinutedBy", value); } }
		public DateTime DueDate { get { return Get("DueDate", NULL_DATE); } set { Set("DueDate", value); } }
		/// <summary>
		/// Without an EndDate value the meeting ends at its DueDate, which is itself NULL_DATE when
		/// also absent.
		/// </summary>
		public DateTime EndDate { get { return Get("EndDate", DueDate); } set { Set("EndDate", value); } }
	}
}
