// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Aspose.Cells
{
	public class Workbook : IDisposable
	{
		public Workbook()
		{
			Init(new XSSFWorkbook());
			Book.CreateSheet("Sheet1");
		}

		public Workbook(Stream stream)
		{
			Init(Open(stream));
		}

		public Workbook(string file)
		{
			using (FileStream stream = File.OpenRead(file))
			{
				Init(Open(stream));
			}
		}

		public Workbook(Stream stream, LoadOptions loadOptions)
		{
			if (loadOptions != null && loadOptions.LoadFormat == LoadFormat.Csv)
			{
				Init(new XSSFWorkbook());
				ReadCsv(stream, Book.CreateSheet("Sheet1"));
			}
			else
			{
				Init(Open(stream));
			}
		}

		internal IWorkbook Book { get; private set; }

		internal StyleMap Styles { get; private set; }

		public WorksheetCollection Worksheets { get; private set; }

		public Style CreateStyle()
		{
			return new Style();
		}

		public void Save(string fileName, SaveFormat saveFormat)
		{
			using (FileStream stream = File.Create(fileName))
			{
				Save(stream, saveFormat);
			}
		}

		public void Save(Stream stream, SaveFormat saveFormat)
		{
			foreach (Worksheet sheet in Worksheets)
			{
				sheet.BeforeSave();
			}
			switch (saveFormat)
			{
				case SaveFormat.Xlsx:
				case SaveFormat.Auto:
					WriteTo(Book is XSSFWorkbook ? Book : WorkbookCopy.Copy(Book, new XSSFWorkbook()), stream);
					break;
				case SaveFormat.Pdf:
					WritePdf(stream);
					break;
				case SaveFormat.Tiff:
					PlaceholderImage.Write(stream, 1240, 1754, System.Drawing.Imaging.ImageFormat.Tiff);
					break;
				default:
					throw new NotSupportedException("Workbooks cannot be saved as " + saveFormat + " by this stand-in.");
			}
		}

		public void Save(Stream stream, SaveOptions saveOptions)
		{
			Save(stream, saveOptions.SaveFormat);
		}

		public void Dispose()
		{
			Book.Close();
		}

		private void Init(IWorkbook book)
		{
			Book = book;
			Styles = new StyleMap(book);
			Worksheets = new WorksheetCollection(this);
		}

		private static IWorkbook Open(Stream stream)
		{
			MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			copy.Position = 0;
			return WorkbookFactory.Create(copy);
		}

		private static void WriteTo(IWorkbook book, Stream stream)
		{
			// NPOI closes the stream it writes to: write to a buffer first.
			using (MemoryStream buffer = new MemoryStream())
			{
				book.Write(buffer, true);
				byte[] bytes = buffer.ToArray();
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		// The visible sheets' rows, one line a row with the cells' shown values between " | ", on A4 sheets with 36pt margins
		// (landscape when the first sheet prints so).
		private void WritePdf(Stream stream)
		{
			List<string> lines = new List<string>();
			DataFormatter formatter = new DataFormatter();
			for (int s = 0; s < Book.NumberOfSheets; s++)
			{
				if (!Book.IsSheetHidden(s) && !Book.IsSheetVeryHidden(s))
				{
					foreach (IRow row in Book.GetSheetAt(s))
					{
						lines.Add(string.Join(" | ", row.Cells.Select(c => formatter.FormatCellValue(c))));
					}
				}
			}
			bool landscape = Book.NumberOfSheets > 0 && Book.GetSheetAt(0).PrintSetup.Landscape;
			PlainPdfWriter writer = new PlainPdfWriter();
			writer.Add(landscape ? 842 : 595, landscape ? 595 : 842, 36, 36, 36, 36, 0, lines);
			writer.Save(stream);
		}

		// Each record a row (comma-separated, UTF-8 unless the stream has a byte order mark); a field that reads as a number
		// (invariant culture) is a number, any other a string.
		private static void ReadCsv(Stream stream, ISheet sheet)
		{
			int rowIndex = 0;
			CsvReaderOptions options = new CsvReaderOptions { Separator = ',', HasHeader = false, SkipEmptyLines = false, FieldCountMismatch = CsvFieldCountHandling.Allow };
			using (CsvReader reader = CsvReader.Create(stream, options, true))
			{
				while (reader.Read())
				{
					IRow row = sheet.CreateRow(rowIndex++);
					for (int col = 0; col < reader.FieldCount; col++)
					{
						string field = reader.GetString(col);
						double number;
						if (double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
						{
							row.CreateCell(col).SetCellValue(number);
						}
						else
						{
							row.CreateCell(col).SetCellValue(field);
						}
					}
				}
			}
		}
	}
}
