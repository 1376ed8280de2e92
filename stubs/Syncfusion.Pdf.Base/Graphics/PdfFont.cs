// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
namespace Syncfusion.Pdf.Graphics
{
	public abstract class PdfFont
	{
		protected PdfFont(string name, float size)
		{
			Name = name;
			Size = size;
		}

		public string Name { get; private set; }

		public float Size { get; private set; }
	}
}
