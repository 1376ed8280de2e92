// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (xlsx, or xls for a workbook read from an xls file). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Aspose.Cells
{
	// Writes the visible sheets' rows, one line a row with the cells' shown values between " | ", in Helvetica 9pt on as many
	// sheets of paper as they need (landscape when the first sheet prints so). Characters outside Latin-1 are written as '?'.
	internal static class PlainPdfWriter
	{
		private const double FontSize = 9;
		private const double Leading = 11;
		private const double Margin = 36;

		public static void Write(NPOI.SS.UserModel.IWorkbook book, Stream output)
		{
			List<string> objects = new List<string>();
			objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
			objects.Add(null);
			objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
			List<int> pageIds = new List<int>();
			bool landscape = book.NumberOfSheets > 0 && book.GetSheetAt(0).PrintSetup.Landscape;
			double width = landscape ? 842 : 595;
			double height = landscape ? 595 : 842;
			int perSheet = Math.Max(1, (int)((height - 2 * Margin) / Leading));
			int perLine = Math.Max(10, (int)((width - 2 * Margin) / (FontSize * 0.5)));
			List<string> lines = new List<string>();
			NPOI.SS.UserModel.DataFormatter formatter = new NPOI.SS.UserModel.DataFormatter();
			for (int s = 0; s < book.NumberOfSheets; s++)
			{
				if (book.IsSheetHidden(s) || book.IsSheetVeryHidden(s))
				{
					continue;
				}
				foreach (NPOI.SS.UserModel.IRow row in book.GetSheetAt(s))
				{
					string line = string.Join(" | ", row.Cells.Select(c => formatter.FormatCellValue(c)));
					for (int i = 0; i == 0 || i < line.Length; i += perLine)
					{
						lines.Add(line.Length > i ? line.Substring(i, Math.Min(perLine, line.Length - i)) : "");
					}
				}
			}
			for (int start = 0; start == 0 || start < lines.Count; start += perSheet)
			{
				StringBuilder content = new StringBuilder();
				content.Append("BT /F1 ").Append(Num(FontSize)).Append(" Tf ").Append(Num(Leading)).Append(" TL ");
				content.Append(Num(Margin)).Append(' ').Append(Num(height - Margin)).Append(" Td\n");
				foreach (string line in lines.Skip(start).Take(perSheet))
				{
					content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
				}
				content.Append("ET");
				objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
				int contentId = objects.Count;
				objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(width) + " " + Num(height) + "]" +
					" /Resources << /Font << /F1 3 0 R >> >> /Contents " + contentId + " 0 R >>");
				pageIds.Add(objects.Count);
			}
			objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", pageIds.Select(id => id + " 0 R")) + "] /Count " + pageIds.Count + " >>";

			Encoding latin1 = Encoding.GetEncoding(28591);
			MemoryStream buffer = new MemoryStream();
			List<long> offsets = new List<long>();
			Action<string> put = s =>
			{
				byte[] bytes = latin1.GetBytes(s);
				buffer.Write(bytes, 0, bytes.Length);
			};
			put("%PDF-1.4\n");
			for (int i = 0; i < objects.Count; i++)
			{
				offsets.Add(buffer.Length);
				put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
			}
			long xref = buffer.Length;
			StringBuilder table = new StringBuilder();
			table.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
			foreach (long offset in offsets)
			{
				table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
			}
			table.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
			put(table.ToString());
			buffer.Position = 0;
			buffer.CopyTo(output);
		}

		private static string Escape(string text)
		{
			StringBuilder result = new StringBuilder();
			foreach (char c in text)
			{
				if (c == '(' || c == ')' || c == '\\')
				{
					result.Append('\\').Append(c);
				}
				else if (c < 32 || c > 255)
				{
					result.Append('?');
				}
				else
				{
					result.Append(c);
				}
			}
			return result.ToString();
		}

		private static string Num(double value)
		{
			return value.ToString("0.##", CultureInfo.InvariantCulture);
		}
	}
}
