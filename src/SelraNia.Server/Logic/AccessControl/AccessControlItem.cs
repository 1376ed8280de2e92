/*
 * Plain value holder for a role as GetAllRoles reports it. Name and description are fixed at
 * construction, while SortIndex, which orders roles, can be changed afterwards.
 */
namespace SelraNia.Server.Logic.AccessControl
{
    public class AccessControlItem : IAccessControlItem
    {
        private string name;
        private string description;
        private int sortIndex;
        public AccessControlItem(string name, string description, int sortIndex)
        {
            this.name = name;
            this.description = description;
            this.sortIndex = sortIndex;
        }

        public string Name
        {
            get { return name; }
        }
        public string Description
        {
            get { return description; }
        }
        public int SortIndex
        {
            get { return sortIndex; }
            set { sortIndex = value; }
        }
    }
}
