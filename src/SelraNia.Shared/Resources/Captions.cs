/*
 * Static lookups of three caption texts: each property asks the shared ResourceManager for the key
 * of the same name in the culture held in Culture.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources
{
    /// <summary>
    /// Short captions. The texts are in Captions.resx beside this file (embedded resource SelraNia.Shared.Resources.Captions.resources).
    /// </summary>
    public class Captions
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Captions()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                // Built on first use and kept in the static field for every later lookup.
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.Captions", typeof(Captions).Assembly);
                    // Key lookups then match regardless of case, so "yes" finds the Yes entry.
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        /// <summary>
        /// Null until set, and GetString with a null culture uses the current thread's UI culture.
        /// Setting it changes lookups for every caller.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string Yes
        {
            get { return ResourceManager.GetString("Yes", resourceCulture); }
        }

        public static string No
        {
            get { return ResourceManager.GetString("No", resourceCulture); }
        }

        public static string ErrorMultiUserSelection
        {
            get { return ResourceManager.GetString("ErrorMultiUserSelection", resourceCulture); }
        }
    }
}
