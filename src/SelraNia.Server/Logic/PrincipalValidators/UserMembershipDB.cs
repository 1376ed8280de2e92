using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using SelraNia.Server.Data;
using NetSqlAzMan.Interfaces;
using SelraNia.Common.DataSets;
using NetSqlAzMan;

namespace SelraNia.Server.Logic.PrincipalValidators
{
    /// <summary>
    /// "Lazy" validation of principal membership using only data within SelraNia database
    /// It will only return group membership that are connected to the SelraNia groups
    /// </summary>
	internal class UserMembershipDB : IUserMembership
    {
        /// <summary>
        /// Uses only the SelraNia database, so it returns only groups known to SelraNia. alsoNested
        /// is passed to the query, and a null data set gives an empty array.
        /// </summary>
        public long[] PrincipalMembership(long principalID, bool forceRequery, bool alsoNested)
        {
            EntityIDDataSet localGroups = PrincipalCommands.GetContainingGroups(principalID, alsoNested);

            List<long> aux = new List<long>();
            
            if (localGroups != null)
            {
                foreach (EntityIDDataSet.IDSRow row in localGroups.IDS.Rows)
                {
                    aux.Add(row.EntityID);
                }
            }
            return aux.ToArray();
        }

        public string[] ADMembership(string groupEmail)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

}
