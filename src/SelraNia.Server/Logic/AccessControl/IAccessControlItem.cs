
/*
 * Read-only name, description and sort position of one access-control entry.
 */
namespace SelraNia.Server.Logic.AccessControl
{
    public interface IAccessControlItem
    {
         string Name { get; }
         string Description { get; }
         int SortIndex { get; }
    }
}
