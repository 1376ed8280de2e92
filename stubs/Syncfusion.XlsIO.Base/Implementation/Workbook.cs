// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	internal class Workbook : IWorkbook
	{
		public Workbook(NPOI.SS.UserModel.IWorkbook book, ExcelVersion version)
		{
			Book = book;
			Version = version;
			Formats = new FormatMap(book);
			Worksheets = new Worksheets(this);
			Names = new Names(this);
		}

		internal NPOI.SS.UserModel.IWorkbook Book { get; private set; }

		internal FormatMap Formats { get; private set; }

		public IWorksheets Worksheets { get; private set; }

		public INames Names { get; private set; }

		// The file format SaveAs writes: Excel97to2003 is xls, any later version xlsx.
		public ExcelVersion Version { get; set; }

		public bool IsRightToLeft
		{
			get { return Book.NumberOfSheets > 0 && Book.GetSheetAt(0).IsRightToLeft; }
			set
			{
				for (int i = 0; i < Book.NumberOfSheets; i++)
				{
					Book.GetSheetAt(i).IsRightToLeft = value;
				}
			}
		}

		public IFont CreateFont()
		{
			return new FontValue();
		}

		public void SaveAs(Stream stream, ExcelSaveType saveType)
		{
			foreach (Worksheet sheet in (Worksheets)Worksheets)
			{
				sheet.BeforeSave();
			}
			NPOI.SS.UserModel.IWorkbook target = Book;
			if (Version == ExcelVersion.Excel97to2003 && !(Book is HSSFWorkbook))
			{
				target = WorkbookCopy.Copy(Book, new HSSFWorkbook());
			}
			else if (Version != ExcelVersion.Excel97to2003 && !(Book is XSSFWorkbook))
			{
				target = WorkbookCopy.Copy(Book, new XSSFWorkbook());
			}
			// NPOI closes the stream it writes to: write to a buffer first.
			using (MemoryStream buffer = new MemoryStream())
			{
				target.Write(buffer, true);
				byte[] bytes = buffer.ToArray();
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		public void SaveAs(string fileName, ExcelSaveType saveType)
		{
			using (FileStream stream = File.Create(fileName))
			{
				SaveAs(stream, saveType);
			}
		}

		public void Close()
		{
		}
	}
}
