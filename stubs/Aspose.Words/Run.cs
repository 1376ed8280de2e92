// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	public class Run : Node
	{
		internal Run(DocumentBase document, W.Run element)
			: base(document, element)
		{
		}

		public Run(DocumentBase doc, string text)
			: this(doc, new W.Run())
		{
			doc.Remember(this);
			Text = text;
		}

		public override NodeType NodeType
		{
			get { return NodeType.Run; }
		}

		internal W.Run RunElement
		{
			get { return (W.Run)Element; }
		}

		// Tabs are "\t", line breaks "\v", page breaks "\f".
		public string Text
		{
			get { return TextOf(RunElement); }
			set { SetText(RunElement, value); }
		}

		public override string GetText()
		{
			return Text;
		}

		internal static string TextOf(W.Run run)
		{
			StringBuilder text = new StringBuilder();
			foreach (OpenXmlElement child in run.ChildElements)
			{
				if (child is W.Text)
				{
					text.Append(child.InnerText);
				}
				else if (child is W.TabChar || child is W.PositionalTab)
				{
					text.Append('\t');
				}
				else if (child is W.Break)
				{
					W.Break br = (W.Break)child;
					text.Append(br.Type != null && br.Type.Value == W.BreakValues.Page ? '\f' : '\v');
				}
				else if (child is W.CarriageReturn)
				{
					text.Append('\v');
				}
				else if (child is W.NoBreakHyphen)
				{
					text.Append('-');
				}
			}
			return text.ToString();
		}

		internal static void SetText(W.Run run, string value)
		{
			foreach (OpenXmlElement child in run.ChildElements.Where(c => !(c is W.RunProperties)).ToList())
			{
				child.Remove();
			}
			StringBuilder part = new StringBuilder();
			foreach (char c in (value ?? "") + "\0")
			{
				if (c == '\t' || c == '\v' || c == '\f' || c == '\n' || c == '\r' || c == '\0')
				{
					if (part.Length > 0)
					{
						run.AppendChild(new W.Text(part.ToString()) { Space = SpaceProcessingModeValues.Preserve });
						part.Clear();
					}
					if (c == '\t')
					{
						run.AppendChild(new W.TabChar());
					}
					else if (c == '\f')
					{
						run.AppendChild(new W.Break { Type = W.BreakValues.Page });
					}
					else if (c != '\0')
					{
						run.AppendChild(new W.Break());
					}
				}
				else
				{
					part.Append(c);
				}
			}
		}
	}
}
