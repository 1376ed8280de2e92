// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.IO;
using System.Text;

namespace Aspose.Words
{
	public static class FileFormatUtil
	{
		// Reads the start of the stream and puts it back where it was.
		public static FileFormatInfo DetectFileFormat(Stream stream)
		{
			long position = stream.Position;
			byte[] head = new byte[4096];
			int read = stream.Read(head, 0, head.Length);
			stream.Position = position;
			byte[] bytes = new byte[read];
			System.Array.Copy(head, bytes, read);
			return new FileFormatInfo(Detect(bytes));
		}

		internal static LoadFormat Detect(byte[] bytes)
		{
			if (bytes.Length >= 4 && bytes[0] == 0x50 && bytes[1] == 0x4B)
			{
				return LoadFormat.Docx;
			}
			if (bytes.Length >= 4 && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0)
			{
				return LoadFormat.Doc;
			}
			string start = Encoding.UTF8.GetString(bytes, 0, System.Math.Min(bytes.Length, 1024)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').ToLowerInvariant();
			if (start.StartsWith("<") && (start.Contains("<html") || start.Contains("<!doctype") || start.Contains("<p") || start.Contains("<div") || start.Contains("<body") || start.Contains("<span") || start.Contains("<table")))
			{
				return LoadFormat.Html;
			}
			return LoadFormat.Text;
		}
	}
}
