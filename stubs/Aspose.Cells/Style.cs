// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aspose.Cells
{
	// A cell format as a value: Cell.GetStyle gives a copy, Cell.SetStyle applies it. The style of a row or of the whole
	// sheet (Row.Style, Cells.Style) is live: a change to it is applied at once.
	public class Style
	{
		private TextAlignmentType horizontalAlignment;
		private TextAlignmentType verticalAlignment;
		private System.Drawing.Color foregroundColor;
		private BackgroundType pattern;
		private bool isTextWrapped;
		private string custom;
		private int number;
		private TextDirectionType textDirection;
		private readonly Dictionary<BorderType, KeyValuePair<CellBorderType, System.Drawing.Color>> borders = new Dictionary<BorderType, KeyValuePair<CellBorderType, System.Drawing.Color>>();

		internal event Action<StyleFlag> Changed;

		public Style()
		{
			Font = new Font();
			Font.Changed += () => OnChanged("Font");
			verticalAlignment = TextAlignmentType.Bottom;
		}

		public Font Font { get; private set; }

		public TextAlignmentType HorizontalAlignment
		{
			get { return horizontalAlignment; }
			set { horizontalAlignment = value; OnChanged("Alignments"); }
		}

		public TextAlignmentType VerticalAlignment
		{
			get { return verticalAlignment; }
			set { verticalAlignment = value; OnChanged("Alignments"); }
		}

		public System.Drawing.Color ForegroundColor
		{
			get { return foregroundColor; }
			set { foregroundColor = value; OnChanged("CellShading"); }
		}

		public BackgroundType Pattern
		{
			get { return pattern; }
			set { pattern = value; OnChanged("CellShading"); }
		}

		public bool IsTextWrapped
		{
			get { return isTextWrapped; }
			set { isTextWrapped = value; OnChanged("Alignments"); }
		}

		// A number format string ("dd/MM/yyyy").
		public string Custom
		{
			get { return custom; }
			set { custom = value; OnChanged("NumberFormat"); }
		}

		// A built-in number format: 1 = "0", 2 = "0.00" (Excel's numbering).
		public int Number
		{
			get { return number; }
			set { number = value; OnChanged("NumberFormat"); }
		}

		public TextDirectionType TextDirection
		{
			set { textDirection = value; OnChanged("Alignments"); }
		}

		internal IDictionary<BorderType, KeyValuePair<CellBorderType, System.Drawing.Color>> Borders
		{
			get { return borders; }
		}

		public bool SetBorder(BorderType borderEdge, CellBorderType borderStyle, System.Drawing.Color borderColor)
		{
			borders[borderEdge] = new KeyValuePair<CellBorderType, System.Drawing.Color>(borderStyle, borderColor);
			OnChanged("Borders");
			return true;
		}

		internal Style Clone()
		{
			Style copy = new Style();
			copy.CopyFrom(this, null);
			return copy;
		}

		internal void CopyFrom(Style other, StyleFlag flag)
		{
			bool all = flag == null;
			if (all || flag.Font)
			{
				Font.CopyFrom(other.Font);
			}
			if (all || flag.Alignments)
			{
				horizontalAlignment = other.horizontalAlignment;
				verticalAlignment = other.verticalAlignment;
				isTextWrapped = other.isTextWrapped;
				textDirection = other.textDirection;
			}
			if (all || flag.CellShading)
			{
				foregroundColor = other.foregroundColor;
				pattern = other.pattern;
			}
			if (all || flag.Borders)
			{
				borders.Clear();
				foreach (KeyValuePair<BorderType, KeyValuePair<CellBorderType, System.Drawing.Color>> border in other.borders)
				{
					borders[border.Key] = border.Value;
				}
			}
			if (all || flag.NumberFormat)
			{
				custom = other.custom;
				number = other.number;
			}
		}

		internal string Key()
		{
			return string.Join("|", Font.Key(), horizontalAlignment, verticalAlignment, foregroundColor.ToArgb(), pattern, isTextWrapped, custom, number, textDirection,
				string.Join(";", borders.OrderBy(b => b.Key).Select(b => b.Key + ":" + b.Value.Key + ":" + b.Value.Value.ToArgb())));
		}

		private void OnChanged(string facet)
		{
			Action<StyleFlag> changed = Changed;
			if (changed != null)
			{
				changed(StyleFlag.Of(facet));
			}
		}
	}
}
