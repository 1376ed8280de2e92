using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace SelraNia.Common.Helpers
{
	/// <summary>
	/// The signature of a licence file: the hex RSA signature in the root element's "signature" attribute,
	/// made over the file's XML with that attribute empty (SHA-1 of its UTF-8 text).
	/// </summary>
	public static class LicenseXmlHelper
	{
		public const string SignatureAttribute = "signature";

		public static string ReadSignature(XmlDocument doc)
		{
			XmlElement root = Root(doc);
			return root.HasAttribute(SignatureAttribute) ? root.GetAttribute(SignatureAttribute) : string.Empty;
		}

		public static void ClearSignature(XmlDocument doc)
		{
			Root(doc).SetAttribute(SignatureAttribute, string.Empty);
		}

		public static void WriteSignature(XmlDocument doc, string signature)
		{
			Root(doc).SetAttribute(SignatureAttribute, signature ?? string.Empty);
		}

		public static byte[] CreateHash(string data)
		{
			using (SHA1 sha = SHA1.Create())
			{
				return sha.ComputeHash(Encoding.UTF8.GetBytes(data ?? string.Empty));
			}
		}

		private static XmlElement Root(XmlDocument doc)
		{
			if (doc == null || doc.DocumentElement == null)
			{
				throw new ArgumentException("The licence has no root element.", "doc");
			}
			return doc.DocumentElement;
		}
	}
}
