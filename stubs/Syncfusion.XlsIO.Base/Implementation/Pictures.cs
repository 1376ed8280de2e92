// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System.IO;
using NPOI.SS.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	internal class Pictures : IPictures
	{
		private readonly Worksheet worksheet;
		private IDrawing drawing;

		public Pictures(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		// The image, as PNG, with its top left corner at the cell (rows and columns from 1), in its own size.
		public void AddPicture(int topRow, int leftColumn, System.Drawing.Image image)
		{
			byte[] bytes;
			using (MemoryStream stream = new MemoryStream())
			{
				image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
				bytes = stream.ToArray();
			}
			NPOI.SS.UserModel.IWorkbook book = worksheet.Owner.Book;
			int index = book.AddPicture(bytes, PictureType.PNG);
			if (drawing == null)
			{
				drawing = worksheet.Sheet.DrawingPatriarch ?? worksheet.Sheet.CreateDrawingPatriarch();
			}
			IClientAnchor anchor = book.GetCreationHelper().CreateClientAnchor();
			anchor.Row1 = topRow - 1;
			anchor.Col1 = leftColumn - 1;
			drawing.CreatePicture(anchor, index).Resize();
		}
	}
}
