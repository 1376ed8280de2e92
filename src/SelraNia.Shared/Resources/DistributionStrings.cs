/*
 * Static lookups of the three link titles: each property asks one shared ResourceManager for the
 * key of its own name in the culture held in Culture, and gets null when no entry exists.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources
{
    /// <summary>
    /// Titles of the links in distributed documents. The texts are in DistributionStrings.resx beside this file (embedded resource SelraNia.Shared.Resources.DistributionStrings.resources).
    /// </summary>
    public class DistributionStrings
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal DistributionStrings()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                // Built on first use and kept for all later lookups.
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.DistributionStrings", typeof(DistributionStrings).Assembly);
                    // Lookups then ignore case, though the spelling must still match.
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        /// <summary>
        /// Null until set, so lookups use the current thread's UI culture; a value set here applies
        /// to every caller.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string ExternalCompleteLinkTitle
        {
            get { return ResourceManager.GetString("ExternalCompleteLinkTitle", resourceCulture); }
        }

        /// <summary>
        /// The key is spelled as the property is, so the resource entry needs this spelling too.
        /// </summary>
        public static string ExternalRejectlLinkTitle
        {
            get { return ResourceManager.GetString("ExternalRejectlLinkTitle", resourceCulture); }
        }

        public static string ExternalRespondLinkTitle
        {
            get { return ResourceManager.GetString("ExternalRespondLinkTitle", resourceCulture); }
        }
    }
}
