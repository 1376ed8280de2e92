namespace SelraNia.Server.AdminConsole
{
    /// <summary>
    /// Defines the <see cref="AdminModal" />
    /// </summary>
    public partial class AdminModal : Data.Dashboard.BaseModal
    {
        /// <summary>
        /// Defines the _licenseLogic
        /// </summary>
        private static LicenseLogic _licenseLogic = null;

        /// <summary>
        /// Defines the _usersLogic
        /// </summary>
        private static UsersLogic _usersLogic = null;

        /// <summary>
        /// Defines the _CustomUserEmailLogic
        /// </summary>
        private static CustomUserEmailLogic _CustomUserEmailLogic = null;

        /// <summary>
        /// Defines the _settingsLogic
        /// </summary>
        private static SettingsLogic _settingsLogic = null;

        /// <summary>
        /// Defines the _configLogic
        /// </summary>
        private static ConfigLogic _configLogic = null;

        /// <summary>
        /// Defines the _reportsLogic
        /// </summary>
        private static UsageReportsLogic _reportsLogic = null;

        /// <summary>
        /// Defines the _importLogic
        /// </summary>
        private static ImportLogic _importLogic = null;

        /// <summary>
        /// Defines the _EmailLogic
        /// </summary>
        private static EmailLogic _EmailLogic = null;

        /// <summary>
        /// Defines the _SolutionsLogic
        /// </summary>
        private static SolutionsLogic _SolutionsLogic = null;

        /// <summary>
        /// Defines the lockObj
        /// </summary>
        private static object lockObj = new object();

        /// <summary>
        /// Gets the LicenseLogic
        /// </summary>
        public static LicenseLogic LicenseLogic
        {
            // Only this getter locks, so concurrent first reads build a single LicenseLogic.
            get
            {
                lock (lockObj)
                {
                    return _licenseLogic ?? (_licenseLogic = new LicenseLogic());
                }
            }
        }

        /// <summary>
        /// Gets the UsersLogic
        /// </summary>
        public static UsersLogic UsersLogic
        {
            // Built on first read and then reused for the life of the process by every caller.
            get
            {
                return _usersLogic ?? (_usersLogic = new UsersLogic());
            }
        }

        /// <summary>
        /// Gets the CustomUserEmailLogic
        /// </summary>
        public static CustomUserEmailLogic CustomUserEmailLogic
        {
            // This is its own instance, separate from UsersLogic, even though CustomUserEmailLogic
            // derives from UsersLogic.
            get
            {
                return _CustomUserEmailLogic ?? (_CustomUserEmailLogic = new CustomUserEmailLogic());
            }
        }

        /// <summary>
        /// Gets the SettingsLogic
        /// </summary>
        public static SettingsLogic SettingsLogic
        {
            get
            {
                return _settingsLogic ?? (_settingsLogic = new SettingsLogic());
            }
        }

        /// <summary>
        /// Gets the ConfigLogic
        /// </summary>
        public static ConfigLogic ConfigLogic
        {
            get
            {
                return _configLogic ?? (_configLogic = new ConfigLogic());
            }
        }

        /// <summary>
        /// Gets the ReportsLogic
        /// </summary>
        public static UsageReportsLogic ReportsLogic
        {
            get
            {
                return _reportsLogic ?? (_reportsLogic = new UsageReportsLogic());
            }
        }

        /// <summary>
        /// Gets the ImportLogic
        /// </summary>
        public static ImportLogic ImportLogic
        {
            get
            {
                return _importLogic ?? (_importLogic = new ImportLogic());
            }
        }

        /// <summary>
        /// Gets the EmailLogic
        /// </summary>
        public static EmailLogic EmailLogic
        {
            // SendSystemAlert is called through this instance, including from EmailLogic itself.
            get
            {
                return _EmailLogic ?? (_EmailLogic = new EmailLogic());
            }
        }

        /// <summary>
        /// Gets the SolutionsLogic
        /// </summary>
        public static SolutionsLogic SolutionsLogic
        {
            get
            {
                return _SolutionsLogic ?? (_SolutionsLogic = new SolutionsLogic());
            }
        }
    }
}
