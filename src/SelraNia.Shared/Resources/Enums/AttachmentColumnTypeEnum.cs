/*
 * Static lookups of six attachment column display names: each property asks one shared
 * ResourceManager for the key of its own name, under the culture in Culture.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources.Enums
{
    /// <summary>
    /// Display names of the attachment columns (Headers.AttachmentColumnTypeEnum names). The texts are in AttachmentColumnTypeEnum.resx beside this file (embedded resource SelraNia.Shared.Resources.Enums.AttachmentColumnTypeEnum.resources).
    /// </summary>
    public class AttachmentColumnTypeEnum
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal AttachmentColumnTypeEnum()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                // Created on the first lookup and reused by every later one.
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.Enums.AttachmentColumnTypeEnum", typeof(AttachmentColumnTypeEnum).Assembly);
                    // Keys then match whatever their case, so "who" finds the Who entry.
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        /// <summary>
        /// Null by default, which makes GetString use the current thread's UI culture; setting it
        /// changes the language for all callers at once.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        /// GetString returns null when neither the culture nor its fallbacks hold the key.
        /// </summary>
        public static string Comment
        {
            get { return ResourceManager.GetString("Comment", resourceCulture); }
        }

        public static string Name
        {
            get { return ResourceManager.GetString("Name", resourceCulture); }
        }

        public static string Path
        {
            get { return ResourceManager.GetString("Path", resourceCulture); }
        }

        public static string Type
        {
            get { return ResourceManager.GetString("Type", resourceCulture); }
        }

        public static string When
        {
            get { return ResourceManager.GetString("When", resourceCulture); }
        }

        /// <summary>
        /// The key and the property name are the same, so renaming only one of them makes GetString
        /// return null.
        /// </summary>
        public static string Who
        {
            get { return ResourceManager.GetString("Who", resourceCulture); }
        }
    }
}
