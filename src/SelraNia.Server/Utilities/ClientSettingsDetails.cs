namespace SelraNia.Server.Utilities
{
    /// <summary>
    /// What ClientSettingsMonitor.GetSettings hands a client: the client settings file (ABSettings.xml) and its hash,
    /// both empty when the client's hash is already the current one.
    /// </summary>
    public class ClientSettingsDetails
    {
        public string SettingsXml { get; set; } = string.Empty;

        public string SettingsHash { get; set; } = string.Empty;
    }
}
