/*
 * Static lookups of sixteen report column display names. Each property passes its own name as the
 * key, with the culture held in Culture, to one ResourceManager created once from the embedded
 * resource.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources.Enums
{
    /// <summary>
    /// Display names of the report columns (Headers.ColumnTypeEnum names). The texts are in ColumnTypeEnum.resx beside this file (embedded resource SelraNia.Shared.Resources.Enums.ColumnTypeEnum.resources).
    /// </summary>
    public class ColumnTypeEnum
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal ColumnTypeEnum()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                // Null only until the first lookup; the manager built here is kept for all later
                // lookups.
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.Enums.ColumnTypeEnum", typeof(ColumnTypeEnum).Assembly);
                    // Keys become case-insensitive: "enddate" would find the EndDate entry.
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        /// <summary>
        /// Null until set, and GetString then uses the current thread's UI culture. The field is
        /// static, so one assignment switches every column name for all threads.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        /// Returns null when the resources hold no Attachments entry for the culture or its
        /// fallbacks.
        /// </summary>
        public static string Attachments
        {
            get { return ResourceManager.GetString("Attachments", resourceCulture); }
        }

        public static string Category
        {
            get { return ResourceManager.GetString("Category", resourceCulture); }
        }

        public static string Cost
        {
            get { return ResourceManager.GetString("Cost", resourceCulture); }
        }

        public static string EndDate
        {
            get { return ResourceManager.GetString("EndDate", resourceCulture); }
        }

        public static string EpisodeNumber
        {
            get { return ResourceManager.GetString("EpisodeNumber", resourceCulture); }
        }

        public static string Folder
        {
            get { return ResourceManager.GetString("Folder", resourceCulture); }
        }

        public static string From
        {
            get { return ResourceManager.GetString("From", resourceCulture); }
        }

        public static string Letters
        {
            get { return ResourceManager.GetString("Letters", resourceCulture); }
        }

        /// <summary>
        /// The key is the property name, so the resource entry and the property must be renamed
        /// together.
        /// </summary>
        public static string ModifiedOn
        {
            get { return ResourceManager.GetString("ModifiedOn", resourceCulture); }
        }

        public static string Priority
        {
            get { return ResourceManager.GetString("Priority", resourceCulture); }
        }

        public static string StartDate
        {
            get { return ResourceManager.GetString("StartDate", resourceCulture); }
        }

        public static string Status
        {
            get { return ResourceManager.GetString("Status", resourceCulture); }
        }

        public static string SubActions
        {
            get { return ResourceManager.GetString("SubActions", resourceCulture); }
        }

        public static string Subject
        {
            get { return ResourceManager.GetString("Subject", resourceCulture); }
        }

        public static string Type
        {
            get { return ResourceManager.GetString("Type", resourceCulture); }
        }

        /// <summary>
        /// "UniqueID" is looked up as written; with IgnoreCase an entry spelled "UniqueId" would
        /// match as well.
        /// </summary>
        public static string UniqueID
        {
            get { return ResourceManager.GetString("UniqueID", resourceCulture); }
        }
    }
}
