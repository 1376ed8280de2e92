// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System.Collections.Generic;
using System.Linq;

namespace Syncfusion.XlsIO.Implementation
{
	// The links of a sheet, or those of one range of it.
	internal class HyperLinks : IHyperLinks
	{
		private readonly Range range;
		private readonly List<HyperLink> links;

		public HyperLinks(Worksheet worksheet, Range range)
		{
			this.range = range;
			links = range == null ? new List<HyperLink>() : ((HyperLinks)worksheet.HyperLinks).links;
		}

		private List<HyperLink> Visible
		{
			get
			{
				if (range == null)
				{
					return links;
				}
				return links.Where(l => l.RangeOf.Row >= range.Row && l.RangeOf.Row <= range.LastRow && l.RangeOf.Column >= range.Column && l.RangeOf.Column <= range.LastColumn).ToList();
			}
		}

		public int Count
		{
			get { return Visible.Count; }
		}

		public IHyperLink this[int index]
		{
			get { return Visible[index]; }
		}

		public IHyperLink Add(IRange range)
		{
			HyperLink link = new HyperLink((Range)range);
			links.Add(link);
			return link;
		}

		public void RemoveAt(int index)
		{
			HyperLink link = Visible[index];
			link.Remove();
			links.Remove(link);
		}
	}
}
