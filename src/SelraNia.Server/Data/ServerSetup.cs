using SelraNia.Common.Types;
using SelraNia.Common.DataSets;
using SelraNia.Common.Logging;
using SelraNia.Common.Config;
using SelraNia.Common.Cache;
using SelraNia.Common;

namespace SelraNia.Server.Data
{
    /// <summary>
    /// Peforms the initial server setup.
    /// </summary>
    public class ServerSetup
    {
        /// <summary>
        /// Only Setup sets this, through the private setter.
        /// </summary>
        public static bool IsReady { get; private set; }
        /// <summary>
        /// Setup the server. Initializes debug.
        /// </summary>
        public static void Setup()
        {

            ServerDebug.Initialize();
            // Set only after Initialize returns; if Initialize throws, IsReady stays false.
            IsReady = true;
        }


    }//end public class ServerSetup
}//end namespace SelraNia.Server.Data
