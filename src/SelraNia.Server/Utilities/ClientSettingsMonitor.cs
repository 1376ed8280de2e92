/*
 * Keeps the current text and hash of the client settings XML held in a "Client" folder beside the
 * application's base directory. The single instance, built by the static constructor, creates the
 * folder if needed and watches the file for writes and creation. On each such event it reloads the
 * text and recomputes the hash. GetSettings also reloads on every call and returns the XML only
 * when the caller's hash differs, so clients download settings just when they changed.
 */
using System;
using System.IO;
using System.Text;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;

namespace SelraNia.Server.Utilities
{
    public class ClientSettingsMonitor
    {
        private const string SETTINGS_FILE_NAME = "ABSettings.xml";
        private const string SETTINGS_FOLDERNAME = "Client";

        #region Private Members
        private FileSystemWatcher _settingsWatcher;

        /// <summary>
        /// Text and hash are always replaced together under _hashLocker, so a reader never sees a
        /// hash that belongs to different text.
        /// </summary>
        private string _settingsHash = string.Empty;
        private string _settingsText = string.Empty;

        private string _settingsPath;        
        private string _settingsFullPath;
        private static readonly ClientSettingsMonitor instance;
        private object _hashLocker = new object();
        #endregion

        #region Constructor
        private ClientSettingsMonitor()
        {
            // The settings folder is a sibling of the base directory, for example bin\..
            // \Client\ABSettings.xml.
            string clientHome = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..");
            _settingsPath = Path.Combine(clientHome, SETTINGS_FOLDERNAME);
            _settingsFullPath = Path.Combine(_settingsPath, SETTINGS_FILE_NAME);
            
            if (!Directory.Exists(_settingsPath))
            {
                Directory.CreateDirectory(_settingsPath);                        
            }

            _settingsWatcher = new FileSystemWatcher();

            _settingsWatcher.Path = _settingsPath;
            _settingsWatcher.Filter = SETTINGS_FILE_NAME;
            // Only last-write changes to this one file name raise events; the Created handler also
            // covers the file appearing after startup.
            _settingsWatcher.NotifyFilter = NotifyFilters.LastWrite;
            
            _settingsWatcher.Changed += new FileSystemEventHandler(ClientSettings_Changed);
            _settingsWatcher.Created += new FileSystemEventHandler(ClientSettings_Changed);                                    

            StartWatch();            
        }
        #endregion

        #region Public Methods & Properties
        public static ClientSettingsMonitor Instance
        {
            get { return instance; }
        }

        public string ClientHome
        {
            get { return _settingsPath; }
        }
        #endregion
        
        static ClientSettingsMonitor()
        {
            instance = new ClientSettingsMonitor();
        }
        
        #region Private Methods
        private void StartWatch()
        {
            _settingsWatcher.EnableRaisingEvents = true;
        }

        private void StopWatch()
        {
            _settingsWatcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// On any read or hash failure the error is logged and the previous text and hash stay in
        /// place. A missing file therefore leaves both empty until it first appears.
        /// </summary>
        private void HandleClientSettingsChanged()
        {
            try
            {
                string newSettingsText = File.ReadAllText(_settingsFullPath, Encoding.UTF8);
                string newSettingsHash = HashHelper.ComputeHash(newSettingsText);

                lock (_hashLocker)
                {
                    _settingsText = newSettingsText;
                    _settingsHash = newSettingsHash;
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Failed to handle settings data.", ex);
            }
        }
        #endregion

        #region Event Handlers
        void ClientSettings_Changed(object sender, FileSystemEventArgs e)
        {
            HandleClientSettingsChanged();
        }
        #endregion

        public ClientSettingsDetails GetSettings(string settingsHash)
        {
            ClientSettingsDetails settingsDetails = new ClientSettingsDetails();
                                    
            lock (_hashLocker)
            {
                // Reloads even without a watcher event so the answer reflects the file now. The
                // nested lock in HandleClientSettingsChanged is taken by the same thread, which
                // Monitor allows.
                HandleClientSettingsChanged();            
                // Example: a client sending the current hash gets empty details, while one sending
                // null or an old hash gets the XML and the new hash. Nothing is returned while no
                // file has been read.
                if (!string.IsNullOrEmpty(_settingsHash) &&
                    !_settingsHash.Equals(settingsHash))
                {
                    settingsDetails.SettingsXml = _settingsText;
                    settingsDetails.SettingsHash = _settingsHash;
                }
            }

            return settingsDetails;
        }
    }
}
