/*
 * Maps each SettingsKey to a value. Most values come from server settings sections; a few are
 * fixed constants, and others come from the session, the app domain or debug state. Read<T>
 * switches on the key, casts the boxed result to T and may fall back to a caller default, while
 * unknown keys throw. WebUrl is cached on first use with a trailing slash and placed in front of
 * handler and logo paths. MigrationDate is loaded once from stored variables under a
 * double-checked lock and falls back to DateTime.MinValue.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;

namespace SelraNia.Server.Logic
{
    public class SettingsLogic : ISettingsLogic
    {
        private string _webUrl;

        /// <summary>
        /// Same as the two-argument form with default(T) as the fallback, for example null for
        /// string.
        /// </summary>
        public T Read<T>(SettingsKey key)
        {
            return Read<T>(key, default(T));
        }

        /// <summary>
        /// T must match the type each case boxes, or the final cast throws InvalidCastException.
        /// For example, FieldIDLogged boxes the int -1, so reading it as long throws.
        /// </summary>
        public T Read<T>(SettingsKey key, T @default)
        {
            object retVal = null;

            switch (key)
            {
                case (SettingsKey.ActionMailSystemName):
                    retVal = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsString("SystemName");
                    break;

                case (SettingsKey.ServerSystemEmail):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("SystemEmail");
                    break;

                // The running app domain's base directory, not a configured value.
                case (SettingsKey.ServerPhysicalPath):
                    retVal = AppDomain.CurrentDomain.BaseDirectory;
                    break;

                case (SettingsKey.ServerDocumentHandler):
                    // Handler and logo URLs are the cached WebUrl, which ends in '/', followed by
                    // the configured relative path.
                    retVal = WebUrl + GlobalSettings.ServerSettings["SelraNia.Server"].AsString("DocumentHandler");
                    break;

                case (SettingsKey.ServerAttachmentHandler):
                    retVal = WebUrl + GlobalSettings.ServerSettings["SelraNia.Server"].AsString("AttachmentHandler");
                    break;

                case (SettingsKey.ServerItemPreviewHandler):
                    retVal = WebUrl + GlobalSettings.ServerSettings["SelraNia.Server"].AsString("ItemPreviewHandler");
                    break;

                case (SettingsKey.ServerUserImageHandler):
                    // Unlike the other handlers, this value is returned exactly as configured,
                    // with no WebUrl in front.
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("UserImageHandler");
                    break;

                case (SettingsKey.FieldIDLogged):
                    retVal = -1;
                    break;

                case (SettingsKey.BlFormLogo1Path):
                    retVal = WebUrl + GlobalSettings.ServerSettings["SelraNia.Report"].AsString("Logo1Path");
                    break;

                case (SettingsKey.BlFormLogo2Path):
                    retVal = WebUrl + GlobalSettings.ServerSettings["SelraNia.Report"].AsString("Logo2Path");
                    break;

                // ActionMailTestMode is always true here, while ActionMailTestingFilter and
                // EventedTableCache are always false, whatever is configured.
                case (SettingsKey.ActionMailTestMode):
                    retVal = true;
                    break;

                case (SettingsKey.ActionMailTestingFilter):
                    retVal = false;
                    break;

                case (SettingsKey.EventedTableCache):
                    retVal = false;
                    break;

                case (SettingsKey.DebugData):
                    // Debug data is returned only when the EntityCache debug flag is on; otherwise
                    // the result is an empty array, never null.
                    retVal = ServerDebug.Debug(DebugFlags.EntityCache) ? ServerDebug.DebugData : new string[0];
                    break;

                case (SettingsKey.UserClient):
                    // Resolves the current session's user and casts it to User, so this throws if
                    // the principal is missing or is not a User.
                    retVal = ((User)PrincipalCache.GetPrincipal(CommonSessionInfo.GetThreadSession().UserID)).UserClient;
                    break;

                case (SettingsKey.WebUrl):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("WebUrl");
                    break;
                case (SettingsKey.WebUrlCustom):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("WebUrlCustom");
                    break;

                case (SettingsKey.DashboardURL):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Dashboard"].AsString("SiteUrl");
                    break;

                case (SettingsKey.UserActivityChangeDetails):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UserActivityChangeDetails");
                    break;

                case (SettingsKey.ActionMail_AllowChangeFromUser):
                    retVal = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsBool("AllowChangeFromUser", false);
                    break;

                case (SettingsKey.ActionMail_AllowSplitItem):
                    retVal = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsBool("AllowSplitItem", false);
                    break;
                case (SettingsKey.Server_HasCreatorAdminRight):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("HasCreatorAdminRight", false);
                    break;

                case (SettingsKey.AlwaysAddParentActivity):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("AlwaysAddParentActivity", false);
                    break;

                case (SettingsKey.ItemLinkUserNumber):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("ItemLinkUserNumber");
                    break;

                case (SettingsKey.ReportDefaultFont):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("DefaultFont");
                    break;

                case (SettingsKey.TaskPreviewXSLT):
                    // The default path for the preview stylesheets keeps %CommonProgramFiles(x86)%
                    // unexpanded.
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("TaskPreviewXSLT", "%CommonProgramFiles(x86)%\\SelraNia\\Preview\\Standard.xslt");
                    break;

                case (SettingsKey.DocPreviewXSLT):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("DocPreviewXSLT", "%CommonProgramFiles(x86)%\\SelraNia\\Preview\\Standard.xslt");
                    break;

                case (SettingsKey.EditableEmailPreview):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("EditableEmailPreview", "%CommonProgramFiles(x86)%\\SelraNia\\Preview\\Standard.xslt");
                    break;

                case (SettingsKey.GroupFieldID):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("GroupFieldID");
                    break;

                case (SettingsKey.RecurrenceFieldID):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("RecurrenceFieldID");
                    break;

                case (SettingsKey.RecurrenceIntervalFieldID):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("RecurrenceIntervalFieldID");
                    break;

                case (SettingsKey.RecurrenceDateFieldID):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("RecurrenceDateFieldID");
                    break;

                case (SettingsKey.AttachmentsWhiteList):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("AttachmentsWhiteList");
                    break;

				case (SettingsKey.Server_UseDateTime):
					retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UseDateTime");
					break;

                case (SettingsKey.SubjectMaxChars):
                    retVal = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("SubjectMaxChars");
                    break;

                // Uses the raw WebUrl setting, not the cached property, throws if it is unset and
                // adds a missing '/'. For example, WebUrl "app" with SiteUrl "dash" gives
                // "app/dash".
                case (SettingsKey.DashboardFullURL):
                    string webUrl = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("WebUrl");
                    if (string.IsNullOrEmpty(webUrl))
                    {
                        throw new Exception("Settings key 'WebUrl' is not configured in ABSettings table or ABSetting.xml");
                    }
                    if (!webUrl.EndsWith("/"))
                    {
                        webUrl = webUrl + "/";
                    }
                    retVal = webUrl + GlobalSettings.ServerSettings["SelraNia.Dashboard"].AsString("SiteUrl");
                    break;

                // Keys without a case throw NotImplementedException rather than returning
                // @default.
                default:
                    throw new NotImplementedException();
            }

            // For reference types, @default is returned when the case produced null. For value
            // types, default(T) is boxed anew, so the comparison is by reference and the cast
            // value is returned even when it equals default(T); for example, a false result stays
            // false instead of becoming @default.
            return retVal != (object)default(T) ? (T)retVal : @default;
        }

        /// <summary>
        /// Read once and kept for the life of the instance, with a '/' added if missing, so "site"
        /// becomes "site/". Later changes to the setting are not seen by this instance.
        /// </summary>
        public string WebUrl
        {
            get
            {
                if (_webUrl == null)
                {
                    _webUrl = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("WebUrl");
                    if (!_webUrl.EndsWith("/"))
                    {
                        _webUrl = _webUrl + "/";
                    }
                }
                return _webUrl;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly object _locker = new object();
        /// <summary>
        /// Static, so every SettingsLogic shares one migration date, and once set it is never
        /// reloaded.
        /// </summary>
        private static DateTime? _migrationDate;

        public static DateTime MigrationDate
        {
            get
            {
                // Double-checked: the outer test skips the lock once the date is loaded, and the
                // inner test stops a thread that waited on the lock from loading it again.
                if (!_migrationDate.HasValue)
                {
                    lock (_locker)
                    {
                        if (!_migrationDate.HasValue)
                        {
                            string storedMigrationDate = VariableCommands.VaribaleGet<string>("MigrationDate");
                            if (!String.IsNullOrEmpty(storedMigrationDate))
                            {
                                try
                                {
                                    // Only the exact yyyy-MM-dd form is accepted, independent of
                                    // culture. A single-digit month or day, or a trailing time
                                    // part, fails and is logged.
                                    _migrationDate = DateTime.ParseExact(storedMigrationDate, "yyyy-MM-dd",
                                                                         CultureInfo.InvariantCulture);
                                }
                                catch (Exception ex)
                                {
                                    Log.GetLog().Error(String.Format("Failed to parse migration date: '{0}'.", storedMigrationDate), ex);
                                }
                            }
                            // An absent or unparsable value becomes DateTime.MinValue, so the
                            // stored variable is not queried again.
                            if (!_migrationDate.HasValue)
                            {
                                _migrationDate = DateTime.MinValue;
                            }
                            Log.GetLog().Info(String.Format("Migration date found: '{0}'.", storedMigrationDate));
                        }
                    }
                }
                return _migrationDate.Value;
            }
        }
    }
}
