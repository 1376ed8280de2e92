/*
 * Contract for one user or group entry read from a directory. It exposes identity, mail and
 * organisation properties, the enabled state, and links to a manager, employees and members in
 * both string and object form. IsManagerAndEmployeesResolved and the settable link members can be
 * changed after construction, and GetUser turns the entry into a User.
 */
using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities.Admin;

namespace SelraNia.Server.Utilities.DirectoryTools
{
    /// <summary>
    /// Interface represents contract for Directory Object
    /// </summary>
    public interface IDirectoryObject
    {
        string Path { get; }
        string AccountName { get; }
        string DomainName { get; }
        string LoginName { get; }
        string DisplayName { get; }
        string Title { get; }
        string Department { get; }
        string EmailAddress { get; }
        IList<string> SmtpAddresses { get; }
        bool IsGroup { get; }
        bool Enabled { get; }
        string ManagerStr { get; }
        DirectoryObject Manager { get; }
        long ManagerID { get; set; }
        List<string> EmployeesStr { get; }
        List<DirectoryObject> Employees { get; set; }
        List<long> EmployeesIDs { get; set; }
        string SubDomains { get; }
        List<string> DelegatesStr { get; }
        List<DirectoryObject> Members { get; set; }
        bool IsManagerAndEmployeesResolved { get; set; }
        string AdProperties { get; set; }

        User GetUser();
    }
}
