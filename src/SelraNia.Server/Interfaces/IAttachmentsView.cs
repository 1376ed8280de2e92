/*
 * Read-only user and document ids that an attachments view exposes.
 */
namespace SelraNia.Server.Interfaces
{
    public interface IAttachmentsView
    {
        long UserID { get; }
        long DocID { get; }
    }
}
