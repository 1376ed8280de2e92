/*
 * Serves the server's validation message texts from an embedded resource table through static
 * properties. The ResourceManager getter builds one manager on first use, with ResourceLocator
 * choosing the embedded resource name, and caches it in a static field. Every message property
 * then looks up its key through that manager with the shared Culture, so setting Culture once
 * changes all later lookups.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources.Messages
{
    /// <summary>
    /// Validation messages of the server. The texts are in Validations.resx beside this file (embedded resource SelraNia.Shared.Resources.Messages.Validations.resources).
    /// </summary>
    public class Validations
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        /// <summary>
        /// Internal constructor, so the class cannot be instantiated outside this assembly; every
        /// member is static anyway.
        /// </summary>
        internal Validations()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.Messages.Validations", typeof(Validations).Assembly);
                    // Key lookups ignore case, so a property's key still matches an entry whose
                    // name differs only in letter case.
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        public static CultureInfo Culture
        {
            // Null, the starting value, makes GetString fall back to the current thread's UI
            // culture.
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string AttachmentSizeLimitExceeded
        {
            // GetString returns null when the key exists in neither the requested culture nor the
            // neutral resources.
            get { return ResourceManager.GetString("AttachmentSizeLimitExceeded", resourceCulture); }
        }

        public static string AutoInsertionInProgress
        {
            get { return ResourceManager.GetString("AutoInsertionInProgress", resourceCulture); }
        }

        public static string ErrorDocMissingRequiredField
        {
            get { return ResourceManager.GetString("ErrorDocMissingRequiredField", resourceCulture); }
        }

        public static string ErrorMeetingNoParticipant
        {
            get { return ResourceManager.GetString("ErrorMeetingNoParticipant", resourceCulture); }
        }

        public static string ErrorMeetingUserInParticipantAbsent
        {
            get { return ResourceManager.GetString("ErrorMeetingUserInParticipantAbsent", resourceCulture); }
        }

        public static string ErrorPrincipalNotValidEmailAddress
        {
            get { return ResourceManager.GetString("ErrorPrincipalNotValidEmailAddress", resourceCulture); }
        }

        public static string ErrorSystemEmailNotValidEmailAddress
        {
            get { return ResourceManager.GetString("ErrorSystemEmailNotValidEmailAddress", resourceCulture); }
        }
    }
}
