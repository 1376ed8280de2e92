/*
 * Wraps the document variables of an Aspose.Words Document so callers can list, test, add, read,
 * write and delete them by name. AsposeVariablesReaderWriter owns the Document and hands out
 * AsposeDocumentVariable handles. Each handle stores only the variable name and goes back to the
 * shared Document on every access, so changes through any handle show up in the document at once.
 */
using Aspose.Words;
using System.Collections;
using System.Collections.Generic;
using System;

namespace SelraNia.Common.Meeting
{
    /// <summary>
    /// Holds no copy of the value: Value reads and writes the Document's variable collection by
    /// name on each access, and Delete removes that name from it.
    /// </summary>
    public class AsposeDocumentVariable : IDocumentVariable
    {
        private Document m_document;
        private string m_variableID;

        public string Name
        {
            get { return m_variableID; }
        }

        public string Value
        {
            get { return m_document.Variables[m_variableID]; }
            set { m_document.Variables[m_variableID] = value; }
        }

        public AsposeDocumentVariable(Document document, string variableID)
        {
            m_document = document;
            m_variableID = variableID;
        }

        public void Delete()
        {
            m_document.Variables.Remove(m_variableID);
        }
    }

    public class AsposeVariablesReaderWriter : IVariableReaderWriter
    {
        private Document m_document;

        public IEnumerable<IDocumentVariable> Variables
        {
            get
            {
                // Copies every variable name into an array first, so the yielded handles are built
                // from this snapshot. A caller can then delete or add variables through them while
                // iterating without touching the collection's own enumerator.
                string[] variables = new string[m_document.Variables.Count];
                int num = 0;

                foreach (DictionaryEntry entry in m_document.Variables)
                {
                    variables[num] = (entry.Key.ToString());
                    num++;
                }

                for (int i = 0; i < variables.Length; ++i)
                {
                    string id = variables[i];

                    IDocumentVariable variable = new AsposeDocumentVariable(m_document, id);

                    yield return variable;
                }
            }
        }

        public bool VariableExists(string name)
        {
            try
            {
                // A missing variable, an empty value and any exception from the lookup all give
                // false.
                return !String.IsNullOrEmpty(m_document.Variables[name]);
            }
            catch (Exception)
            {
            }
            return false;
        }

        public AsposeVariablesReaderWriter(Document document)
        {
            m_document = document;
        }

        public void AddVariable(string name, string value)
        {
            m_document.Variables.Add(name, value);
        }
    }
}
