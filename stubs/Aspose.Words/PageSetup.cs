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
			set { Size.Width = (uint)(value * 20); }
		}

		public double PageHeight
		{
			get { return Size.Height != null ? Size.Height.Value / 20.0 : 792; }
			set { Size.Height = (uint)(value * 20); }
		}

		public double TopMargin
		{
			get { return Margin.Top != null ? Margin.Top.Value / 20.0 : 72; }
			set { Margin.Top = (int)(value * 20); }
		}

		public double BottomMargin
		{
			get { return Margin.Bottom != null ? Margin.Bottom.Value / 20.0 : 72; }
			set { Margin.Bottom = (int)(value * 20); }
		}

		public double LeftMargin
		{
			get { return Margin.Left != null ? Margin.Left.Value / 20.0 : 72; }
			set { Margin.Left = (uint)(value * 20); }
		}

		public double RightMargin
		{
			get { return Margin.Right != null ? Margin.Right.Value / 20.0 : 72; }
			set { Margin.Right = (uint)(value * 20); }
		}

		public PaperSize PaperSize
		{
			get
			{
				uint width = Size.Width != null ? Size.Width.Value : 0;
				return width == 11906 ? PaperSize.A4 : width == 16838 ? PaperSize.A3 : width == 8391 ? PaperSize.A5 : PaperSize.Letter;
			}
			set
			{
				bool landscape = PageWidth > PageHeight;
				uint width, height;
				switch (value)
				{
					case PaperSize.A4:
						width = 11906; height = 16838;
						break;
					case PaperSize.A3:
						width = 16838; height = 23811;
						break;
					case PaperSize.A5:
						width = 8391; height = 11906;
						break;
					case PaperSize.Legal:
						width = 12240; height = 20160;
						break;
					default:
						width = 12240; height = 15840;
						break;
				}
				Size.Width = landscape ? height : width;
				Size.Height = landscape ? width : height;
			}
		}
	}
}
