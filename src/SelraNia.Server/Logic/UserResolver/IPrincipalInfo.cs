using System;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Logic.UserResolver
{
    /// <summary>
    /// Interface represents contract for Directory Object
    /// </summary>
    public interface IPrincipalInfo
    {
        /// <summary>
        /// Gets the manager email address based on employee email address
        /// </summary>
        /// <param name="employeeEmailAddress">Employee email address</param>
        /// <returns>Manager email address</returns>
        string GetManagerEmailAddress(string employeeEmailAddress);
    }
}
