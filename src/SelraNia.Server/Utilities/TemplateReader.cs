/*
 * Locates the server's template folder once and reads template files from it. The static
 * constructor looks up the install directory in the server's registry key. When that directory
 * exists, it sets the home path to its Templates subfolder. Any failure there leaves the path
 * null, and ReadFile then throws.
 */
using System.IO;
using Microsoft.Win32;
using SelraNia.Common.Utilities;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Utilities
{
    public class TemplateReader
    {
        private const string installDirName = "InstallDir";
        private const string templatesFolder = "Templates";

        /// <summary>
        /// Null whenever the registry key, the value or the install directory is missing, or
        /// reading them threw.
        /// </summary>
        private static readonly string homePath;

        public static string HomePath
        {
            get
            {
                return homePath;
            }
        }

        static TemplateReader()
        {
            try
            {
                RegistryKey key = RegistryHelper.GetServerKey();
                if (key != null)
                {
                    string rootPath = key.GetValue(installDirName) as string;
                    if (!string.IsNullOrEmpty(rootPath) &&
                        Directory.Exists(rootPath))
                    {
                        homePath = Path.Combine(rootPath, templatesFolder);
                    }
                    key.Close();
                } 
            }
            catch{}
        }

        public static string ReadFile(string fileName)
        {            
            if (homePath == null)
            {
                throw new System.Exception("Templates location not found.");
            }
            
            string fullPath = Path.Combine(homePath, fileName);
            
            string text = string.Empty;

            // A missing template is logged and yields an empty string rather than an exception.
            if (File.Exists(fullPath))
            {
                text = File.ReadAllText(fullPath);
            }
            else
            {
                Log.GetLog().Error("Failed to read path: " + fullPath);
            }

            return text;
        }
    }
}
