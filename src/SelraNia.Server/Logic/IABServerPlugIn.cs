using SelraNia.Server.Logic;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Interface of SelraNia plug-ins.
    /// </summary>
    public interface IABServerPlugIn
    {
        /// <summary>
        /// Invokes after class is loaded and waits before dispose. Normal constructor is not used to construction.
        /// This method should be used to connect event handlers.
        /// </summary>
        void OnLoad();

        /// <summary>
        /// Invokes before class is disposed. 
        /// This method should be used to disconnect event handlers.
        /// </summary>
        void OnUnload();
    }
}
