/*
 * Fallback INameResolver that finds nothing: a 0 by 0 array for searches, and null second names.
 */
namespace SelraNia.Server.Logic.UserResolver
{
    public class DefaultNameResolver : INameResolver
    {
        #region INameResolver Members

        public string[,] GetObjectEmailAddress(string searchString)
        {
            return new string[0, 0];
        }

        public string GetObjectSecondName(string emailAddress)
        {
            return null;
        }

        #endregion
    }
}
