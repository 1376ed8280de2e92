/*
 * Stores a DocumentData object inside a document's variables and reads it back, through an
 * IVariableReaderWriter supplied at construction. Storing serializes the data to XML, removes
 * every earlier variable with the shared prefix, then writes the text in consecutive chunks
 * followed by the count. Reading looks up the count, concatenates that many chunks in order and
 * deserializes the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using SelraNia.Shared.Web.Common.Entities.TopSql;

namespace SelraNia.Common.Meeting.DocumentVariables
{
    /// <summary>
    /// Keeps a meeting document's data (its items) in the document's own variables: the data is serialized to XML
    /// and written in parts ("ABDocumentData_0", "ABDocumentData_1", ...), because a document variable holds a
    /// limited text; "ABDocumentData_Count" says how many parts there are.
    /// </summary>
    public class DocumentVariableManager
    {
        public const string VariablePrefix = "ABDocumentData_";
        public const string CountVariable = VariablePrefix + "Count";
        /// <summary>
        /// This is the maximum number of characters per part: 65,000 characters of XML become parts
        /// of 30,000, 30,000 and 5,000 characters, with a count of 3.
        /// </summary>
        private const int PartLength = 30000;

        private readonly IVariableReaderWriter m_variables;

        public DocumentVariableManager(IVariableReaderWriter variables)
        {
            if (variables == null)
            {
                throw new ArgumentNullException("variables");
            }

            m_variables = variables;
        }

        /// <summary>The data stored in the document; null when the document holds none.</summary>
        public DocumentData GetDocumentData()
        {
            Dictionary<string, IDocumentVariable> variables = ReadVariables();
            IDocumentVariable countVariable;
            int count;
            // A missing, non-integer, zero or negative count means the document holds no data, not
            // an error.
            if (!variables.TryGetValue(CountVariable, out countVariable)
                || !int.TryParse(countVariable.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count <= 0)
            {
                return null;
            }

            var xml = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                IDocumentVariable part;
                if (!variables.TryGetValue(PartName(i), out part))
                {
                    // Unlike a missing count, a gap in the parts is treated as corruption and
                    // thrown.
                    throw new InvalidDataException(string.Format("The document data is incomplete: part {0} of {1} is missing.", i + 1, count));
                }

                xml.Append(part.Value);
            }

            using (var reader = new StringReader(xml.ToString()))
            {
                return (DocumentData)new XmlSerializer(typeof(DocumentData)).Deserialize(reader);
            }
        }

        /// <summary>Replaces the data stored in the document by <paramref name="data"/>.</summary>
        public void StoreDocumentData(DocumentData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            string xml;
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                new XmlSerializer(typeof(DocumentData)).Serialize(writer, data);
                xml = writer.ToString();
            }

            // Enumerates a copy so that deleting variables does not change the sequence being
            // walked. The prefix test also removes the old count variable and any old parts beyond
            // the new count.
            foreach (IDocumentVariable variable in new List<IDocumentVariable>(m_variables.Variables))
            {
                if (variable.Name.StartsWith(VariablePrefix, StringComparison.Ordinal))
                {
                    variable.Delete();
                }
            }

            int count = 0;
            for (int start = 0; start < xml.Length; start += PartLength)
            {
                m_variables.AddVariable(PartName(count), xml.Substring(start, Math.Min(PartLength, xml.Length - start)));
                count++;
            }

            // The count is written last, after the old one was deleted. If adding a part fails,
            // the document has no count, and GetDocumentData returns null rather than a partial
            // text.
            m_variables.AddVariable(CountVariable, count.ToString(CultureInfo.InvariantCulture));
        }

        private Dictionary<string, IDocumentVariable> ReadVariables()
        {
            var result = new Dictionary<string, IDocumentVariable>(StringComparer.Ordinal);
            foreach (IDocumentVariable variable in m_variables.Variables)
            {
                // Names compare ordinally; when a name is seen twice, the variable enumerated last
                // is kept.
                result[variable.Name] = variable;
            }

            return result;
        }

        private static string PartName(int index)
        {
            return VariablePrefix + index.ToString(CultureInfo.InvariantCulture);
        }
    }
}
