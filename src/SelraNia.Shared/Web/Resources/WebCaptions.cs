/*
 * Serves the web client's captions as static string properties, each looked up by its own name
 * through one ResourceManager that is built on first use and then reused. Every lookup passes the
 * shared Culture, so a caption's language follows that setting or, while it is null, the calling
 * thread's UI culture.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Web.Resources
{
    /// <summary>
    /// Captions of the web client. The texts are in WebCaptions.resx beside this file (embedded resource SelraNia.Shared.Web.Resources.WebCaptions.resources).
    /// </summary>
    public class WebCaptions
    {
        /// <summary>
        /// Null until ResourceManager is first read, then kept for the life of the process.
        /// </summary>
        private static ResourceManager resourceMan;

        /// <summary>
        /// Null by default; GetString treats a null culture as the current UI culture.
        /// </summary>
        private static CultureInfo resourceCulture;

        internal WebCaptions()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Web.Resources.WebCaptions", typeof(WebCaptions).Assembly);
                    // Keys then match regardless of case, so "emptydoc" finds the EmptyDoc text.
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            // Static, so setting it changes the language of every later caption lookup for all
            // callers.
            set { resourceCulture = value; }
        }

        public static string AttachmentsNotAllowed
        {
            get { return ResourceManager.GetString("AttachmentsNotAllowed", resourceCulture); }
        }

        public static string EmptyDoc
        {
            get { return ResourceManager.GetString("EmptyDoc", resourceCulture); }
        }

        public static string ErrorLoadingFile
        {
            get { return ResourceManager.GetString("ErrorLoadingFile", resourceCulture); }
        }

        public static string IsEmpty
        {
            get { return ResourceManager.GetString("IsEmpty", resourceCulture); }
        }

        public static string Manager
        {
            get { return ResourceManager.GetString("Manager", resourceCulture); }
        }

        public static string ManagersDashboardItems
        {
            get { return ResourceManager.GetString("ManagersDashboardItems", resourceCulture); }
        }

        public static string ManagersDashboardTotal
        {
            get { return ResourceManager.GetString("ManagersDashboardTotal", resourceCulture); }
        }

        public static string Sys_Item
        {
            get { return ResourceManager.GetString("Sys_Item", resourceCulture); }
        }
    }
}
