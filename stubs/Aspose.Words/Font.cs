// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	// The character format of a run, a style or a document builder, read from and written into its run properties.
	public class Font
	{
		// Schema order of the run properties this class writes.
		private static readonly Type[] Order =
		{
			typeof(W.RunStyle), typeof(W.RunFonts), typeof(W.Bold), typeof(W.BoldComplexScript), typeof(W.Italic), typeof(W.ItalicComplexScript),
			typeof(W.Caps), typeof(W.SmallCaps), typeof(W.Strike), typeof(W.DoubleStrike), typeof(W.Outline), typeof(W.Shadow), typeof(W.Emboss),
			typeof(W.Imprint), typeof(W.NoProof), typeof(W.SnapToGrid), typeof(W.Vanish), typeof(W.WebHidden), typeof(W.Color), typeof(W.Spacing),
			typeof(W.CharacterScale), typeof(W.Kern), typeof(W.Position), typeof(W.FontSize), typeof(W.FontSizeComplexScript), typeof(W.Highlight),
			typeof(W.Underline), typeof(W.TextEffect), typeof(W.Border), typeof(W.Shading), typeof(W.FitText), typeof(W.VerticalTextAlignment),
			typeof(W.RightToLeftText), typeof(W.ComplexScript), typeof(W.Emphasis), typeof(W.Languages)
		};

		private readonly Func<bool, OpenXmlCompositeElement> properties;

		internal Font(Func<bool, OpenXmlCompositeElement> properties)
		{
			this.properties = properties;
		}

		/// <summary>
		/// Every getter here reads only the formatting set directly in these properties, whereas
		/// Aspose.Words gives the value in effect after styles and document defaults; an unset name
		/// reads as Times New Roman and an unset size as 12 points.
		/// </summary>
		public bool Bold
		{
			get { return On<W.Bold>(); }
			set { SetOnOff<W.Bold>(value); }
		}

		public bool BoldBi
		{
			get { return On<W.BoldComplexScript>(); }
			set { SetOnOff<W.BoldComplexScript>(value); }
		}

		public bool Italic
		{
			get { return On<W.Italic>(); }
			set { SetOnOff<W.Italic>(value); }
		}

		public bool ItalicBi
		{
			get { return On<W.ItalicComplexScript>(); }
			set { SetOnOff<W.ItalicComplexScript>(value); }
		}

		/// <summary>
		/// Bidi, like LocaleIdBi, can only be set in this stub, while Aspose.Words can also read
		/// both.
		/// </summary>
		public bool Bidi
		{
			set { SetOnOff<W.RightToLeftText>(value); }
		}

		// Points.
		public double Size
		{
			get { return HalfPoints(Get<W.FontSize>() == null ? null : Get<W.FontSize>().Val); }
			set { Set(new W.FontSize { Val = ((int)Math.Round(value * 2)).ToString(CultureInfo.InvariantCulture) }); }
		}

		public double SizeBi
		{
			get { return HalfPoints(Get<W.FontSizeComplexScript>() == null ? null : Get<W.FontSizeComplexScript>().Val); }
			set { Set(new W.FontSizeComplexScript { Val = ((int)Math.Round(value * 2)).ToString(CultureInfo.InvariantCulture) }); }
		}

		public string Name
		{
			get
			{
				W.RunFonts fonts = Get<W.RunFonts>();
				return fonts != null && fonts.Ascii != null ? fonts.Ascii.Value : "Times New Roman";
			}
			set
			{
				W.RunFonts fonts = Fonts();
				fonts.Ascii = value;
				fonts.HighAnsi = value;
				fonts.EastAsia = value;
			}
		}

		public string NameBi
		{
			get
			{
				W.RunFonts fonts = Get<W.RunFonts>();
				return fonts != null && fonts.ComplexScript != null ? fonts.ComplexScript.Value : "Times New Roman";
			}
			set { Fonts().ComplexScript = value; }
		}

		public System.Drawing.Color Color
		{
			get
			{
				W.Color color = Get<W.Color>();
				return color == null || color.Val == null || color.Val.Value == "auto" ? System.Drawing.Color.Empty : FromHex(color.Val.Value);
			}
			set
			{
				if (value.IsEmpty)
				{
					Remove<W.Color>();
				}
				else
				{
					Set(new W.Color { Val = Hex(value) });
				}
			}
		}

		public Underline Underline
		{
			get
			{
				W.Underline underline = Get<W.Underline>();
				if (underline == null || underline.Val == null || underline.Val.Value == W.UnderlineValues.None)
				{
					return Underline.None;
				}
				// Every underline kind other than none and double reads as Single here, while
				// Aspose.Words reports the kind that is stored.
				return underline.Val.Value == W.UnderlineValues.Double ? Underline.Double : Underline.Single;
			}
			set
			{
				if (value == Underline.None)
				{
					Remove<W.Underline>();
					return;
				}
				W.Underline underline = Get<W.Underline>() ?? Set(new W.Underline());
				underline.Val = value == Underline.Double ? W.UnderlineValues.Double : W.UnderlineValues.Single;
			}
		}

		public System.Drawing.Color UnderlineColor
		{
			get
			{
				W.Underline underline = Get<W.Underline>();
				return underline == null || underline.Color == null || underline.Color.Value == "auto" ? System.Drawing.Color.Empty : FromHex(underline.Color.Value);
			}
			set
			{
				W.Underline underline = Get<W.Underline>();
				if (underline != null)
				{
					underline.Color = value.IsEmpty ? null : Hex(value);
				}
			}
		}

		// The language of right-to-left text (1025 Arabic, 1037 Hebrew, …).
		public int LocaleIdBi
		{
			set
			{
				W.Languages languages = Get<W.Languages>() ?? Set(new W.Languages());
				languages.Bidi = new CultureInfo(value).Name;
			}
		}

		private W.RunFonts Fonts()
		{
			return Get<W.RunFonts>() ?? Set(new W.RunFonts());
		}

		private bool On<T>() where T : W.OnOffType
		{
			T element = Get<T>();
			return element != null && (element.Val == null || element.Val.Value);
		}

		private void SetOnOff<T>(bool value) where T : W.OnOffType, new()
		{
			if (value)
			{
				Set(new T());
			}
			else
			{
				Remove<T>();
			}
		}

		private T Get<T>() where T : OpenXmlElement
		{
			OpenXmlCompositeElement container = properties(false);
			return container == null ? null : container.GetFirstChild<T>();
		}

		private void Remove<T>() where T : OpenXmlElement
		{
			OpenXmlCompositeElement container = properties(false);
			if (container != null)
			{
				container.RemoveAllChildren<T>();
			}
		}

		private T Set<T>(T element) where T : OpenXmlElement
		{
			Remove<T>();
			return (T)Put(element);
		}

		// Inserts the element in schema order.
		private OpenXmlElement Put(OpenXmlElement element)
		{
			OpenXmlCompositeElement container = properties(true);
			foreach (OpenXmlElement same in container.ChildElements.Where(c => c.GetType() == element.GetType()).ToList())
			{
				same.Remove();
			}
			int index = Array.IndexOf(Order, element.GetType());
			OpenXmlElement before = container.ChildElements.FirstOrDefault(c =>
			{
				int other = Array.IndexOf(Order, c.GetType());
				return other > index || (other < 0 && !(c is W.RunStyle));
			});
			return before == null ? container.AppendChild(element) : before.InsertBeforeSelf(element);
		}

		private static double HalfPoints(StringValue value)
		{
			double halfPoints;
			return value != null && double.TryParse(value.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out halfPoints) ? halfPoints / 2 : 12;
		}

		internal static string Hex(System.Drawing.Color color)
		{
			return color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
		}

		internal static System.Drawing.Color FromHex(string hex)
		{
			int rgb;
			return int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb)
				? System.Drawing.Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF)
				: System.Drawing.Color.Empty;
		}
	}
}
