/*
 * Serves localized recipient-validation messages as static string properties, each fetched by its
 * own name from one lazily built, case-insensitive ResourceManager. The static Culture, when set,
 * replaces the thread's UI culture for all of them at once.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources.Enums
{
    /// <summary>
    /// Messages of the validations of item recipients. The texts are in ValidationError.resx beside this file (embedded resource SelraNia.Shared.Resources.Enums.ValidationError.resources).
    /// </summary>
    public class ValidationError
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal ValidationError()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.Enums.ValidationError", typeof(ValidationError).Assembly);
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

        public static string NoRecipients
        {
            // Returns null, not an empty string, when the key is absent from the requested culture
            // and from every fallback culture.
            get { return ResourceManager.GetString("NoRecipients", resourceCulture); }
        }

        public static string NoSplitOneRecipient
        {
            get { return ResourceManager.GetString("NoSplitOneRecipient", resourceCulture); }
        }

        /// <summary>
        /// SplitRecipientError1, SplitRecipientError2 and SplitRecipientError3 are three
        /// independent keys. The digit is part of each key, so each needs its own resx entry, and a
        /// missing one returns null.
        /// </summary>
        public static string SplitRecipientError1
        {
            get { return ResourceManager.GetString("SplitRecipientError1", resourceCulture); }
        }

        public static string SplitRecipientError2
        {
            get { return ResourceManager.GetString("SplitRecipientError2", resourceCulture); }
        }

        public static string SplitRecipientError3
        {
            get { return ResourceManager.GetString("SplitRecipientError3", resourceCulture); }
        }
    }
}
