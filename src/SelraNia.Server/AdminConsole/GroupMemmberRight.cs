/*
 * Plain data holder pairing two long principal IDs with a boolean flag.
 */
namespace SelraNia.Server.AdminConsole
{
    class GroupMemmberRight
    {
        public long PrincipalID { get; set; }
        public long PrincipalIDWithRights { get; set; }
        public bool IsExsit { get; set; }
    }
}
