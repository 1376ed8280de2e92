/*
 * The same ids as IAttachmentsView, plus a flat-mode switch.
 */
namespace SelraNia.Server.Interfaces
{
    public interface ISubItemsView
    {
        long UserID { get; }
        long DocID { get; }
        bool FlatMode { get; }
    }
}
