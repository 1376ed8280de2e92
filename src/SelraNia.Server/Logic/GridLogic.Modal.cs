using SelraNia.Common.Logging;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// The part of GridLogic that its other parts and callers take for granted: the shared instance
    /// (GridLogic.Modal, as the other modals have) and the server log the grid code writes to.
    /// </summary>
    public partial class GridLogic
    {
        private static readonly object modalLock = new object();
        private static GridLogic modal;

        private Log.InnerLog Log = SelraNia.Common.Logging.Log.ServerLog;

        public static GridLogic Modal
        {
            get
            {
                lock (modalLock)
                {
                    return modal ?? (modal = new GridLogic());
                }
            }
        }
    }
}
