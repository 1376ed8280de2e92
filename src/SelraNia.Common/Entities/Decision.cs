/*
 * A Doc with two more fields, DecidedBy and DecidedOn, read and written by column name. DecidedOn
 * falls back to NULL_DATE.
 */
using System;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>A decision item.</summary>
	public class Decision : Doc
	{
		public Decision(DocDataSet data) : base(data)
		{
		}

		public string DecidedBy { get { return Get("DecidedBy", (string)null); } set { Set("DecidedBy", value); } }
		public DateTime DecidedOn { get { return Get("DecidedOn", NULL_DATE); } set { Set("DecidedOn", value); } }
	}
}
