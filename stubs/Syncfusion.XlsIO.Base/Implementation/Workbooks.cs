// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	internal class Workbooks : IWorkbooks
	{
		private readonly Application application;
		private readonly List<Workbook> workbooks = new List<Workbook>();

		public Workbooks(Application application)
		{
			this.application = application;
		}

		public IWorkbook Create(int worksheetsQuantity)
		{
			List<string> names = new List<string>();
			for (int i = 1; i <= worksheetsQuantity; i++)
			{
				names.Add("Sheet" + i);
			}
			return Create(names.ToArray());
		}

		public IWorkbook Create(string[] names)
		{
			NPOI.SS.UserModel.IWorkbook book = application.DefaultVersion == ExcelVersion.Excel97to2003 ? (NPOI.SS.UserModel.IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
			foreach (string name in names)
			{
				book.CreateSheet(name);
			}
			return Add(new Workbook(book, application.DefaultVersion));
		}

		public IWorkbook Open(Stream stream)
		{
			MemoryStream copy = new MemoryStream();
			if (stream.CanSeek)
			{
				stream.Position = 0;
			}
			stream.CopyTo(copy);
			copy.Position = 0;
			NPOI.SS.UserModel.IWorkbook book = WorkbookFactory.Create(copy);
			return Add(new Workbook(book, book is HSSFWorkbook ? ExcelVersion.Excel97to2003 : ExcelVersion.Excel2007));
		}

		public IWorkbook Open(string fileName)
		{
			using (FileStream stream = File.OpenRead(fileName))
			{
				return Open(stream);
			}
		}

		private IWorkbook Add(Workbook workbook)
		{
			workbooks.Add(workbook);
			return workbook;
		}
	}
}
