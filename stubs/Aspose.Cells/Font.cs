// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System;

namespace Aspose.Cells
{
	public class Font
	{
		private bool isBold;
		private bool isItalic;
		private System.Drawing.Color color;
		private int size = 11;
		private FontUnderlineType underline;
		private string name = "Calibri";

		internal event Action Changed;

		public bool IsBold
		{
			get { return isBold; }
			set { isBold = value; OnChanged(); }
		}

		public bool IsItalic
		{
			get { return isItalic; }
			set { isItalic = value; OnChanged(); }
		}

		public System.Drawing.Color Color
		{
			get { return color; }
			set { color = value; OnChanged(); }
		}

		public int Size
		{
			get { return size; }
			set { size = value; OnChanged(); }
		}

		public FontUnderlineType Underline
		{
			get { return underline; }
			set { underline = value; OnChanged(); }
		}

		internal string Name
		{
			get { return name; }
			set { name = value; OnChanged(); }
		}

		internal void CopyFrom(Font other)
		{
			isBold = other.isBold;
			isItalic = other.isItalic;
			color = other.color;
			size = other.size;
			underline = other.underline;
			name = other.name;
		}

		internal string Key()
		{
			return string.Join("|", isBold, isItalic, color.ToArgb(), size, underline, name);
		}

		private void OnChanged()
		{
			Action changed = Changed;
			if (changed != null)
			{
				changed();
			}
		}
	}
}
