namespace SelraNia.Common.Meeting
{
    /// <summary>A named variable stored in a meeting document.</summary>
    public interface IDocumentVariable
    {
        string Name { get; }

        string Value { get; set; }

        void Delete();
    }
}
