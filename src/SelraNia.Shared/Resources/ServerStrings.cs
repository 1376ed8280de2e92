/*
 * Serves localized texts for server-generated mails and documents from an embedded resource table,
 * in the same pattern as the validation messages. A lazily created, case-insensitive
 * ResourceManager is cached in a static field, and one static property per key reads through it
 * with the shared Culture.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources
{
    /// <summary>
    /// Texts the server puts in mails and documents. The texts are in ServerStrings.resx beside this file (embedded resource SelraNia.Shared.Resources.ServerStrings.resources).
    /// </summary>
    public class ServerStrings
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal ServerStrings()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                // The manager is created on the first lookup only; later calls reuse the cached
                // manager and its resolved resource name.
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.ServerStrings", typeof(ServerStrings).Assembly);
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string EditLinkTitle
        {
            get { return ResourceManager.GetString("EditLinkTitle", resourceCulture); }
        }

        public static string RecipientRemoved
        {
            get { return ResourceManager.GetString("RecipientRemoved", resourceCulture); }
        }

        public static string RegularMailHeader
        {
            get { return ResourceManager.GetString("RegularMailHeader", resourceCulture); }
        }

        /// <summary>
        /// The lowercase key is passed unchanged; with IgnoreCase set, it would also match an entry
        /// whose name is capitalized.
        /// </summary>
        public static string commentInArchiveItem
        {
            get { return ResourceManager.GetString("commentInArchiveItem", resourceCulture); }
        }

        public static string commentInArchiveItemDescription
        {
            get { return ResourceManager.GetString("commentInArchiveItemDescription", resourceCulture); }
        }
    }
}
