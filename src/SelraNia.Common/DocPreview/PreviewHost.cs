namespace SelraNia.Common.DocPreview
{
    /// <summary>Where an item preview is shown; it decides which links the preview carries.</summary>
    public enum PreviewHost
    {
        Client,
        Web,
        Email,
        Print
    }
}
