// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System.IO;
using NPOI.SS.UserModel;

namespace Aspose.Cells.Drawing
{
	public class PictureCollection
	{
		private readonly Worksheet worksheet;
		private IDrawing drawing;
		private int count;

		internal PictureCollection(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		// The picture's top left corner at the cell, in its own size. The whole stream is read, from its start.
		public int Add(int upperLeftRow, int upperLeftColumn, Stream stream)
		{
			byte[] bytes;
			MemoryStream memory = stream as MemoryStream;
			if (memory != null)
			{
				bytes = memory.ToArray();
			}
			else
			{
				if (stream.CanSeek)
				{
					stream.Position = 0;
				}
				MemoryStream copy = new MemoryStream();
				stream.CopyTo(copy);
				bytes = copy.ToArray();
			}
			IWorkbook book = worksheet.Workbook.Book;
			int pictureIndex = book.AddPicture(bytes, PictureTypeOf(bytes));
			if (drawing == null)
			{
				drawing = worksheet.Sheet.DrawingPatriarch ?? worksheet.Sheet.CreateDrawingPatriarch();
			}
			IClientAnchor anchor = book.GetCreationHelper().CreateClientAnchor();
			anchor.Row1 = upperLeftRow;
			anchor.Col1 = upperLeftColumn;
			IPicture picture = drawing.CreatePicture(anchor, pictureIndex);
			picture.Resize();
			return count++;
		}

		private static PictureType PictureTypeOf(byte[] bytes)
		{
			if (bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50)
			{
				return PictureType.PNG;
			}
			if (bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8)
			{
				return PictureType.JPEG;
			}
			if (bytes.Length > 2 && bytes[0] == 0x42 && bytes[1] == 0x4D)
			{
				return PictureType.BMP;
			}
			if (bytes.Length > 3 && bytes[0] == 0x47 && bytes[1] == 0x49)
			{
				return PictureType.GIF;
			}
			return PictureType.PNG;
		}
	}
}
