using System;

namespace SelraNia.Server.Logic.UserResolver
{
    #region INameResolver Interface
    /// <summary>
    /// Interface represents contract for checking email adresses
    /// </summary>
    public interface INameResolver
    {

        /// <summary>
        /// Get Object EmailAddress (multiple) Search AD for Groups 
        /// </summary>
        /// <param name="searchString">searchStr</param>
        /// <returns>Object Name | email-address pairs</returns>  
        string[,] GetObjectEmailAddress(String searchString);

        /// <summary>
        /// Get Object name for user's login (SamAccountName)
        /// </summary>
        /// <param name="emailAddress">email address search string</param>
        /// <returns>Object Name</returns>
        string GetObjectSecondName(String emailAddress);
    }
    #endregion
}
