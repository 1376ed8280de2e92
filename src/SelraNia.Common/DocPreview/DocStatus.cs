namespace SelraNia.Common.DocPreview
{
    /// <summary>Where an item stands in its publishing: a draft, waiting to be published, or published.</summary>
    public enum DocStatus
    {
        Draft,
        Pending,
        Publish
    }
}
