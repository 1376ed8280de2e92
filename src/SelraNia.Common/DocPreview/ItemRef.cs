namespace SelraNia.Common.DocPreview
{
    /// <summary>An item (document) a printer or preview refers to.</summary>
    public class ItemRef
    {
        public ItemRef(long docID)
        {
            DocID = docID;
        }

        public long DocID { get; private set; }

        public override string ToString()
        {
            return DocID.ToString();
        }
    }
}
