// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System;
using NPOI.SS.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	// A link on the top left cell of its range; written into the cell at each change.
	internal class HyperLink : IHyperLink
	{
		private ExcelHyperLinkType type = ExcelHyperLinkType.Url;
		private string address;

		public HyperLink(Range range)
		{
			RangeOf = range;
		}

		internal Range RangeOf { get; private set; }

		public ExcelHyperLinkType Type
		{
			set { type = value; Write(); }
		}

		// A URL, or for a Workbook link a place in the workbook ("Sheet1!A1").
		public string Address
		{
			set { address = value; Write(); }
		}

		public string TextToDisplay
		{
			set
			{
				RangeOf.Sheet.GetOrCreateCell(RangeOf.Row, RangeOf.Column).SetCellValue(value ?? "");
			}
		}

		internal void Remove()
		{
			ICell cell = RangeOf.Sheet.GetCell(RangeOf.Row, RangeOf.Column);
			if (cell != null)
			{
				cell.RemoveHyperlink();
			}
		}

		private void Write()
		{
			if (string.IsNullOrEmpty(address))
			{
				return;
			}
			ICell cell = RangeOf.Sheet.GetOrCreateCell(RangeOf.Row, RangeOf.Column);
			HyperlinkType npoiType = type == ExcelHyperLinkType.Workbook ? HyperlinkType.Document : HyperlinkType.Url;
			IHyperlink link = RangeOf.Sheet.Owner.Book.GetCreationHelper().CreateHyperlink(npoiType);
			try
			{
				link.Address = npoiType == HyperlinkType.Document ? address.TrimStart('#') : address;
				cell.Hyperlink = link;
			}
			catch (ArgumentException)
			{
				// Not a valid URI for the file format: the cell keeps its text, without a link.
			}
		}
	}
}
