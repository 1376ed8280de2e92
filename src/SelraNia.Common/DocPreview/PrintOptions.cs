namespace SelraNia.Common.DocPreview
{
    /// <summary>What a printed item shows: its attributes, attachments and updates, and those of its sub items.</summary>
    public class PrintOptions
    {
        public PrintOptions()
        {
            ItemDisplayAttributes = true;
            ItemDisplayAttachments = true;
            ItemDisplayUpdates = true;
            ItemNumUpdates = -1;
            SubItemDisplayAttributes = true;
            SubItemDisplaySubItems = true;
            SubItemNumUpdates = -1;
        }

        /// <summary>Fit the page to the printer's page width.</summary>
        public bool FitToPage { get; set; }

        public bool ItemDisplayAttachments { get; set; }

        public bool ItemDisplayAttributes { get; set; }

        public bool ItemDisplayUpdates { get; set; }

        /// <summary>How many updates (activities) of the item to print; -1: all.</summary>
        public int ItemNumUpdates { get; set; }

        public bool SubItemDisplayAttributes { get; set; }

        public bool SubItemDisplayResponseFields { get; set; }

        public bool SubItemDisplaySubItems { get; set; }

        public bool SubItemDisplayUpdates { get; set; }

        /// <summary>How many updates of each sub item to print; -1: all.</summary>
        public int SubItemNumUpdates { get; set; }
    }
}
