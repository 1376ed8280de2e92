/*
 * Declares a delegate type nested in the partial GridLogic class that takes two string values and
 * returns an int, the usual shape of a comparison callback.
 */
using System.Runtime.CompilerServices;
using SelraNia.Common;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
 
namespace SelraNia.Server.Logic
{
    public partial class GridLogic : BaseModal
    { 
        
        #region Public delegates/interfaces
        
        public delegate int FieldDataTypeCompare(string value1, string value2);
        
        #endregion
    }
}
