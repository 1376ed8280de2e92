using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Shared.Web.Common.ExitPoints
{
    /// <summary>
    /// The item an exit-point module receives before or after a save: the item as it is being saved (the module
    /// may change it and answer ItemUpdated) and the item as it was before.
    /// </summary>
    public class ExitPointItem
    {
        public Item Item { get; set; }

        public Item PreviousItem { get; set; }

        public bool IsNew
        {
            get { return PreviousItem == null || PreviousItem.DocID <= 0; }
        }

        public ExitPointItem()
        {
        }

        public ExitPointItem(Item item, Item previousItem)
        {
            Item = item;
            PreviousItem = previousItem;
        }

        /// <summary>
        /// The item with the module's changes.
        /// </summary>
        public Item GetItem()
        {
            return Item;
        }
    }
}
