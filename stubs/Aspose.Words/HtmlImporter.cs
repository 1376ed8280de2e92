// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using HtmlAgilityPack;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	// HTML to paragraphs and tables: block elements make paragraphs, tables make tables; bold, italic, underline, colour,
	// size, font and direction are kept on the runs and paragraphs; links become hyperlinks. Pictures are left out.
	internal class HtmlImporter
	{
		private static readonly HashSet<string> Blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "ul", "ol", "blockquote", "pre", "section", "article", "header", "footer", "body", "html", "center", "address", "dl", "dt", "dd", "hr"
		};

		private readonly List<OpenXmlElement> output;
		private readonly W.RunProperties baseProperties;
		private readonly MainDocumentPart main;
		private W.Paragraph current;

		private HtmlImporter(List<OpenXmlElement> output, W.RunProperties baseProperties, MainDocumentPart main)
		{
			this.output = output;
			this.baseProperties = baseProperties;
			this.main = main;
		}

		public static List<OpenXmlElement> Convert(string html, W.RunProperties baseProperties, MainDocumentPart main)
		{
			HtmlDocument document = new HtmlDocument();
			document.LoadHtml(html);
			List<OpenXmlElement> output = new List<OpenXmlElement>();
			HtmlImporter importer = new HtmlImporter(output, baseProperties, main);
			importer.Walk(document.DocumentNode, new Format());
			importer.Close();
			return output;
		}

		private class Format
		{
			public bool Bold, Italic, Underline, Rtl, Pre;
			public string Color, FontName, Href, Align;
			public double Size;

			public Format Copy()
			{
				return (Format)MemberwiseClone();
			}
		}

		private void Walk(HtmlNode node, Format format)
		{
			foreach (HtmlNode child in node.ChildNodes)
			{
				if (child.NodeType == HtmlNodeType.Text)
				{
					string text = HtmlEntity.DeEntitize(child.InnerText);
					if (!format.Pre)
					{
						text = Regex.Replace(text, @"[ \t\r\n\f]+", " ");
						if (current == null || !current.Elements<W.Run>().Any())
						{
							text = text.TrimStart();
						}
					}
					if (text.Length > 0)
					{
						AddRun(text, format);
					}
					continue;
				}
				if (child.NodeType != HtmlNodeType.Element)
				{
					continue;
				}
				string name = child.Name.ToLowerInvariant();
				// Elements named img are skipped along with script, style, head and title, so
				// pictures in the HTML are dropped and none of their text or placeholder reaches
				// the output; Aspose.Words instead imports an img element as an inline picture
				// shape.
				if (name == "script" || name == "style" || name == "head" || name == "title" || name == "img")
				{
					continue;
				}
				Format inner = Apply(child, format.Copy());
				if (name == "br")
				{
					AddBreak(format);
				}
				else if (name == "table")
				{
					Close();
					output.Add(Table(child, inner));
				}
				else if (Blocks.Contains(name))
				{
					Close();
					Walk(child, inner);
					if (name == "p" || name.StartsWith("h") || name == "li" || name == "div" && current != null)
					{
						Paragraph(inner);
					}
					Close();
				}
				else
				{
					Walk(child, inner);
				}
			}
		}

		private Format Apply(HtmlNode element, Format format)
		{
			string name = element.Name.ToLowerInvariant();
			if (name == "b" || name == "strong" || name == "th" || Regex.IsMatch(name, "^h[1-6]$"))
			{
				format.Bold = true;
			}
			if (Regex.IsMatch(name, "^h[1-6]$"))
			{
				format.Size = new[] { 24.0, 18, 14, 12, 10, 8 }[name[1] - '1'];
			}
			if (name == "i" || name == "em")
			{
				format.Italic = true;
			}
			if (name == "u" || name == "ins")
			{
				format.Underline = true;
			}
			if (name == "pre")
			{
				format.Pre = true;
			}
			if (name == "a" && element.GetAttributeValue("href", null) != null)
			{
				format.Href = HtmlEntity.DeEntitize(element.GetAttributeValue("href", ""));
			}
			if (name == "font")
			{
				format.Color = element.GetAttributeValue("color", format.Color);
				format.FontName = element.GetAttributeValue("face", format.FontName);
			}
			string dir = element.GetAttributeValue("dir", null);
			if (dir != null)
			{
				format.Rtl = dir.Equals("rtl", StringComparison.OrdinalIgnoreCase);
			}
			string align = element.GetAttributeValue("align", null);
			if (align != null)
			{
				format.Align = align.ToLowerInvariant();
			}
			foreach (string declaration in element.GetAttributeValue("style", "").Split(';'))
			{
				int colon = declaration.IndexOf(':');
				if (colon < 0)
				{
					continue;
				}
				string property = declaration.Substring(0, colon).Trim().ToLowerInvariant();
				string value = HtmlEntity.DeEntitize(declaration.Substring(colon + 1)).Trim();
				switch (property)
				{
					case "font-weight":
						format.Bold = value == "bold" || value == "bolder" || (value.Length == 3 && value[0] >= '6');
						break;
					case "font-style":
						format.Italic = value == "italic" || value == "oblique";
						break;
					case "text-decoration":
						format.Underline = value.Contains("underline");
						break;
					case "color":
						format.Color = value;
						break;
					case "font-family":
						format.FontName = value.Split(',')[0].Trim(' ', '\'', '"');
						break;
					case "font-size":
						double size = FontSize(value);
						if (size > 0)
						{
							format.Size = size;
						}
						break;
					case "direction":
						format.Rtl = value == "rtl";
						break;
					case "text-align":
						format.Align = value.ToLowerInvariant();
						break;
				}
			}
			return format;
		}

		private void AddRun(string text, Format format)
		{
			W.Run run = new W.Run();
			W.RunProperties properties = baseProperties != null && baseProperties.HasChildren ? (W.RunProperties)baseProperties.CloneNode(true) : new W.RunProperties();
			Font font = new Font(create => properties);
			if (format.Bold)
			{
				font.Bold = true;
				font.BoldBi = true;
			}
			if (format.Italic)
			{
				font.Italic = true;
				font.ItalicBi = true;
			}
			if (format.Underline)
			{
				font.Underline = Underline.Single;
			}
			if (format.Size > 0)
			{
				font.Size = format.Size;
				font.SizeBi = format.Size;
			}
			if (!string.IsNullOrEmpty(format.FontName))
			{
				font.Name = format.FontName;
				font.NameBi = format.FontName;
			}
			System.Drawing.Color color = Color(format.Color);
			if (!color.IsEmpty)
			{
				font.Color = color;
			}
			if (format.Rtl)
			{
				font.Bidi = true;
			}
			if (properties.HasChildren)
			{
				run.AppendChild(properties);
			}
			Run.SetText(run, text);
			OpenXmlElement inline = run;
			if (format.Href != null && main != null)
			{
				W.Hyperlink link = new W.Hyperlink();
				if (format.Href.StartsWith("#"))
				{
					link.Anchor = format.Href.Substring(1);
				}
				else
				{
					try
					{
						link.Id = main.AddHyperlinkRelationship(new Uri(format.Href, UriKind.RelativeOrAbsolute), true).Id;
					}
					catch (UriFormatException)
					{
						link = null;
					}
				}
				if (link != null)
				{
					link.AppendChild(run);
					inline = link;
				}
			}
			Paragraph(format).AppendChild(inline);
		}

		private void AddBreak(Format format)
		{
			Paragraph(format).AppendChild(new W.Run(new W.Break()));
		}

		private W.Paragraph Paragraph(Format format)
		{
			if (current == null)
			{
				current = new W.Paragraph();
				W.ParagraphProperties properties = new W.ParagraphProperties();
				if (format.Rtl)
				{
					properties.BiDi = new W.BiDi();
				}
				if (format.Align == "center" || format.Align == "right" || format.Align == "justify" || format.Align == "left")
				{
					W.JustificationValues value = format.Align == "center" ? W.JustificationValues.Center
						: format.Align == "right" ? W.JustificationValues.Right
						: format.Align == "justify" ? W.JustificationValues.Both : W.JustificationValues.Left;
					properties.Justification = new W.Justification { Val = value };
				}
				if (properties.HasChildren)
				{
					current.AppendChild(properties);
				}
				output.Add(current);
			}
			return current;
		}

		private void Close()
		{
			current = null;
		}

		private W.Table Table(HtmlNode table, Format format)
		{
			W.Table result = new W.Table(new W.TableProperties(
				new W.TableWidth { Type = W.TableWidthUnitValues.Auto, Width = "0" },
				new W.TableBorders(
					new W.TopBorder { Val = W.BorderValues.Single, Size = 4U },
					new W.LeftBorder { Val = W.BorderValues.Single, Size = 4U },
					new W.BottomBorder { Val = W.BorderValues.Single, Size = 4U },
					new W.RightBorder { Val = W.BorderValues.Single, Size = 4U },
					new W.InsideHorizontalBorder { Val = W.BorderValues.Single, Size = 4U },
					new W.InsideVerticalBorder { Val = W.BorderValues.Single, Size = 4U })));
			if (format.Rtl)
			{
				result.GetFirstChild<W.TableProperties>().AppendChild(new W.BiDiVisual());
			}
			List<HtmlNode> rows = table.Descendants("tr").Where(r => r.Ancestors("table").First() == table).ToList();
			int columns = rows.Select(r => r.Elements("td").Count() + r.Elements("th").Count()).DefaultIfEmpty(1).Max();
			W.TableGrid grid = new W.TableGrid();
			for (int i = 0; i < Math.Max(columns, 1); i++)
			{
				grid.AppendChild(new W.GridColumn { Width = "2000" });
			}
			result.AppendChild(grid);
			foreach (HtmlNode row in rows)
			{
				W.TableRow tableRow = new W.TableRow();
				foreach (HtmlNode cell in row.ChildNodes.Where(c => c.Name == "td" || c.Name == "th"))
				{
					List<OpenXmlElement> content = new List<OpenXmlElement>();
					HtmlImporter inner = new HtmlImporter(content, baseProperties, main);
					inner.Walk(cell, Apply(cell, format.Copy()));
					if (!content.OfType<W.Paragraph>().Any() || !(content.Last() is W.Paragraph))
					{
						content.Add(new W.Paragraph());
					}
					W.TableCell tableCell = new W.TableCell(new W.TableCellProperties(new W.TableCellWidth { Type = W.TableWidthUnitValues.Auto, Width = "0" }));
					int span = cell.GetAttributeValue("colspan", 1);
					if (span > 1)
					{
						tableCell.TableCellProperties.AppendChild(new W.GridSpan { Val = span });
					}
					foreach (OpenXmlElement block in content)
					{
						tableCell.AppendChild(block);
					}
					tableRow.AppendChild(tableCell);
				}
				if (tableRow.HasChildren)
				{
					result.AppendChild(tableRow);
				}
			}
			return result;
		}

		private static double FontSize(string value)
		{
			Match m = Regex.Match(value, @"^([\d.]+)\s*(pt|px|em|%)?$");
			if (!m.Success)
			{
				switch (value)
				{
					case "xx-small": return 7.5;
					case "x-small": return 7.5;
					case "small": return 10;
					case "medium": return 12;
					case "large": return 13.5;
					case "x-large": return 18;
					case "xx-large": return 24;
					default: return 0;
				}
			}
			double number = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
			switch (m.Groups[2].Value)
			{
				case "px": return number * 0.75;
				case "em": return number * 12;
				case "%": return number * 0.12;
				default: return number;
			}
		}

		private static System.Drawing.Color Color(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return System.Drawing.Color.Empty;
			}
			value = value.Trim();
			Match rgb = Regex.Match(value, @"rgb\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)");
			if (rgb.Success)
			{
				return System.Drawing.Color.FromArgb(int.Parse(rgb.Groups[1].Value) & 255, int.Parse(rgb.Groups[2].Value) & 255, int.Parse(rgb.Groups[3].Value) & 255);
			}
			if (value.StartsWith("#") && value.Length == 4)
			{
				value = "#" + value[1] + value[1] + value[2] + value[2] + value[3] + value[3];
			}
			if (value.StartsWith("#"))
			{
				return Aspose.Words.Font.FromHex(value.Substring(1));
			}
			System.Drawing.Color named = System.Drawing.Color.FromName(value);
			return named.IsKnownColor ? named : System.Drawing.Color.Empty;
		}
	}
}
