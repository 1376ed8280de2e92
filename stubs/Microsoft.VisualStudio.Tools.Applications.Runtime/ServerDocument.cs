// Stand-in for VSTO's Microsoft.VisualStudio.Tools.Applications.Runtime, which is not to be had here. The cached data of a
// document is kept, as VSTO does for Office Open XML files, in a custom XML part of the document (through DocumentFormat.OpenXml).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
	public sealed class ServerDocument : IDisposable
	{
		internal static readonly XNamespace Ns = "urn:selrania:stand-in:vsto-cached-data";

		private byte[] _document;

		/// <summary>
		/// The second argument is ignored here, and the bytes are always opened as a Word document.
		/// In VSTO this argument is the file type and selects the document format.
		/// </summary>
		public ServerDocument(byte[] document, string fileName)
		{
			if (document == null)
			{
				throw new ArgumentNullException("document");
			}
			_document = document;
			CachedData = new CachedData();
			using (MemoryStream stream = new MemoryStream(document, false))
			using (WordprocessingDocument word = WordprocessingDocument.Open(stream, false))
			{
				CustomXmlPart part = FindPart(word.MainDocumentPart);
				if (part != null)
				{
					using (Stream partStream = part.GetStream(FileMode.Open, FileAccess.Read))
					{
						CachedData.Load(XDocument.Load(partStream));
					}
				}
			}
		}

		public CachedData CachedData { get; private set; }

		public byte[] Document
		{
			get { return _document; }
		}

		public void Save()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				stream.Write(_document, 0, _document.Length);
				stream.Position = 0;
				using (WordprocessingDocument word = WordprocessingDocument.Open(stream, true))
				{
					CustomXmlPart part = FindPart(word.MainDocumentPart) ?? word.MainDocumentPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
					using (Stream partStream = part.GetStream(FileMode.Create, FileAccess.Write))
					{
						CachedData.ToXml().Save(partStream);
					}
				}
				_document = stream.ToArray();
			}
		}

		public void Close()
		{
			Dispose();
		}

		public void Dispose()
		{
		}

		private static CustomXmlPart FindPart(MainDocumentPart main)
		{
			if (main == null)
			{
				return null;
			}
			foreach (CustomXmlPart part in main.CustomXmlParts)
			{
				using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
				{
					try
					{
						if (XDocument.Load(stream).Root.Name == Ns + "CachedData")
						{
							return part;
						}
					}
					catch (System.Xml.XmlException)
					{
					}
				}
			}
			return null;
		}
	}
}
