using System.Collections.Generic;

namespace SelraNia.Common.Meeting
{
    /// <summary>Reads and writes the variables of a meeting document.</summary>
    public interface IVariableReaderWriter
    {
        IEnumerable<IDocumentVariable> Variables { get; }

        bool VariableExists(string name);

        void AddVariable(string name, string value);
    }
}
