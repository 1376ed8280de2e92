// Part of the stand-ins for Aspose.Cells, Aspose.Pdf, Aspose.Slides and Aspose.Words, which are not to be had here (paid
// licences): no renderer is served, so a page asked for as an image is a placeholder page. Each of the four projects compiles
// this one file.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

// No renderer is at hand: a page asked for as an image is a white page of the right size that says it is not rendered.
internal static class PlaceholderImage
{
	public const string Message = "Preview not available: this page is not rendered.";

	public static void Write(Stream output, int width, int height, ImageFormat format)
	{
		width = System.Math.Max(50, System.Math.Min(width, 2480));
		height = System.Math.Max(50, System.Math.Min(height, 3508));
		using (Bitmap bitmap = new Bitmap(width, height))
		using (Graphics graphics = Graphics.FromImage(bitmap))
		using (System.Drawing.Font font = new System.Drawing.Font(FontFamily.GenericSansSerif, System.Math.Max(8, width / 50f), GraphicsUnit.Pixel))
		{
			graphics.Clear(System.Drawing.Color.White);
			graphics.DrawString(Message, font, Brushes.Gray, new RectangleF(width / 10f, height / 10f, width * 0.8f, height * 0.8f));
			bitmap.Save(output, format);
		}
	}
}
