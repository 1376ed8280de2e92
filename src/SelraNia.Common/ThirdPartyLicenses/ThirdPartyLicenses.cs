using System;
using System.Configuration;
using System.IO;

namespace SelraNia.Common.ThirdPartyLicenses
{
    /// <summary>
    /// The licence files of the third-party libraries the server uses. The code carries no licence:
    /// each is read from the file an appSettings key names (relative paths from the application's folder),
    /// or from App_Data\Licenses\&lt;file&gt;; null when there is none.
    /// </summary>
    public static class ThirdPartyLicenses
    {
        public const string AsposeWordsLicenseKey = "AsposeWordsLicenseFile";
        public const string AsposeWordsLicenseFileName = "Aspose.Words.lic";

        /// <summary>The Aspose.Words licence file's content, or null.</summary>
        public static byte[] AsposeWordsLicense
        {
            get { return ReadLicense(AsposeWordsLicenseKey, AsposeWordsLicenseFileName); }
        }

        public static byte[] ReadLicense(string settingKey, string defaultFileName)
        {
            string baseFolder = AppDomain.CurrentDomain.BaseDirectory;
            string configured = ConfigurationManager.AppSettings[settingKey];
            string path = !string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(baseFolder, configured.Trim())
                : Path.Combine(baseFolder, "App_Data", "Licenses", defaultFileName);

            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }
}
