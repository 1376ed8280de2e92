using System.Data;
using System.IO;
using System.Xml;

namespace SelraNia.Common.Helpers
{
	/// <summary>A data set as XML with its schema, so that extended properties and column types come back on reading.</summary>
	public static class DataSetHelper
	{
		public static string GetXmlWithExtendedProperties(DataSet ds)
		{
			if (ds == null)
			{
				return null;
			}
			using (StringWriter writer = new StringWriter())
			{
				ds.WriteXml(writer, XmlWriteMode.WriteSchema);
				return writer.ToString();
			}
		}

		/// <summary>Fills ds from xml that GetXmlWithExtendedProperties wrote; null or empty xml leaves ds as it is.</summary>
		public static void ReadXmlWithExtendedProperties(DataSet ds, string xml)
		{
			if (ds == null || string.IsNullOrEmpty(xml))
			{
				return;
			}
			using (StringReader reader = new StringReader(xml))
			{
				ds.ReadXml(reader, XmlReadMode.ReadSchema);
			}
		}
	}
}
