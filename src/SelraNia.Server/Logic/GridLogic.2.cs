using System.Runtime.CompilerServices;
using SelraNia.Common;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Repository.Common;
using SelraNia.Shared.Enums;
using SelraNia.Shared.FromServer;
 
namespace SelraNia.Server.Logic
{
    public partial class GridLogic : BaseModal
    { 
        
        #region Public delegates/interfaces
        
        public delegate int FieldDataTypeCompare(string value1, string value2);
        
        #endregion
    }
}
