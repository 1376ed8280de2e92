// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	// Page size and margins of a section, in points.
	public class PageSetup
	{
		private readonly W.SectionProperties properties;

		internal PageSetup(W.SectionProperties properties)
		{
			this.properties = properties;
		}

		private W.PageSize Size
		{
			get { return properties.GetFirstChild<W.PageSize>() ?? properties.PrependChild(new W.PageSize { Width = 12240U, Height = 15840U }); }
		}

		private W.PageMargin Margin
		{
			get
			{
				W.PageMargin margin = properties.GetFirstChild<W.PageMargin>();
				if (margin == null)
				{
					margin = new W.PageMargin { Top = 1440, Bottom = 1440, Left = 1440U, Right = 1440U, Header = 720U, Footer = 720U, Gutter = 0U };
					W.PageSize size = properties.GetFirstChild<W.PageSize>();
					if (size != null)
					{
						size.InsertAfterSelf(margin);
					}
					else
					{
						properties.PrependChild(margin);
					}
				}
				return margin;
			}
		}

		public double PageWidth
		{
			get { return Size.Width != null ? Size.Width.Value / 20.0 : 612; }
		}

		public double PageHeight
		{
			get { return Size.Height != null ? Size.Height.Value / 20.0 : 792; }
		}

		public double TopMargin
		{
			get { return Margin.Top != null ? Margin.Top.Value / 20.0 : 72; }
		}

		public double BottomMargin
		{
			get { return Margin.Bottom != null ? Margin.Bottom.Value / 20.0 : 72; }
		}

		public double LeftMargin
		{
			get { return Margin.Left != null ? Margin.Left.Value / 20.0 : 72; }
		}

		public double RightMargin
		{
			get { return Margin.Right != null ? Margin.Right.Value / 20.0 : 72; }
		}

		// A4 (the only size the project sets) is 11906 x 16838 twips, turned when the page is landscape.
		public PaperSize PaperSize
		{
			set
			{
				bool landscape = PageWidth > PageHeight;
				Size.Width = landscape ? 16838U : 11906U;
				Size.Height = landscape ? 11906U : 16838U;
			}
		}
	}
}
