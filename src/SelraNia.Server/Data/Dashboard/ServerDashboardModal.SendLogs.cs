/*
 * Gathers the log folders of several server components into one temporary folder, zips it with
 * SharpZipLib, optionally emails the zip and returns its bytes; SendLog instead mails the single
 * current log file to the configured support address. SendLogsInner runs in a fixed order: derive
 * the install base path from request context parameters, copy each component's Logs folder through
 * the recursive CopyDirectory, zip, check the sender address, send, then read the zip back. The
 * "ABLogs" folder under the system temp path is shared by every call and wiped at the start of
 * each one. handleException logs a failure with the user ID and rethrows it.
 */
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Validation;
using SelraNia.Server.Archive;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Views;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using SelraNia.Shared.Web.Common.Enums;
using SelraNia.Common.Config;
using SelraNia.Shared.Resources.Messages;
using AttachmentDetails = SelraNia.Common.Types.AttachmentDetails;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {

        /// <summary>
        /// Item-list producer signature; groupID and statisticID default to -1 and
        /// settingsTableItem to null when omitted.
        /// </summary>
        public delegate List<Item> GetItemsForTableDelegate(long principalID, long delegateID, ViewItem viewItem, long solutionID, bool dispachMode, long groupID = -1, long statisticID = -1, SettingsTableItem settingsTableItem = null);

        public delegate ABTable GetTableDelegate(long delegateID, List<Item> gridItems, ViewItem viewItem, SettingsTableItem settingsTableItem);

        /// <summary>
        /// Returns the zipped log bytes even when email is not a valid address, in which case
        /// nothing is sent; message, when non-empty, replaces the default text passed to
        /// AlertDetails.
        /// </summary>
        public byte[] SendLogsInner(string email, string message = "")
        {
            // The principal is fetched only so its ID appears in the debug log.
            var currentUser = BusinessLogic.PrincipalInfo.GetPrincipal(false, false); // to log userID
            Log.Debug("Entering SendLogs " + "principalID: " + currentUser.PrincipalID + ", email to send to: " + email);
            var fileMapper = new Dictionary<string, string[]>();
            string webPath = "";
            string loggerMapping = "";
            byte[] temp;
            try
            {
                Log.Debug("Creating of temporary folder started");
                // Deleting and recreating the folder gives each call an empty target, which the
                // File.Copy calls in CopyDirectory depend on because they do not overwrite
                // existing files.
                string logsPath = Path.Combine(Path.GetTempPath(), "ABLogs");
                if (Directory.Exists(logsPath))
                    Directory.Delete(logsPath, true);
                Directory.CreateDirectory(logsPath);
                Log.Debug("Creating of temporary folder done");

                // Copy log files to temporary folder after deleting all directory content.
                try
                {
                    try
                    {
                        // Uses MappedPathTilde when "webserver\web" appears in it at an index
                        // above zero, otherwise MappedPathPrev; the test is case-insensitive
                        // because the path is lowered first.
                        loggerMapping = HttpContextUtils.GetParameterFromContextParams<string>("MappedPathTilde", "").ToLower().IndexOf("webserver\\web") > 0 ? HttpContextUtils.GetParameterFromContextParams<string>("MappedPathTilde", "") : HttpContextUtils.GetParameterFromContextParams<string>("MappedPathPrev", "");
                        // Cuts the path just before the marker, e.g. "C:\App\WebServer\Web\" gives
                        // "C:\App\"; if the chosen path lacks the marker, IndexOf returns -1,
                        // Substring throws, and webPath stays "".
                        webPath = loggerMapping.Substring(0, loggerMapping.ToLower().IndexOf("webserver\\web"));
                        Log.Debug("SendLogs - base path is " + webPath);
                    }
                    catch (Exception)
                    {
                        Log.Debug("SendLogs - Failed to map path " + loggerMapping);
                    }

                    // Each component copy has its own catch, so a missing or unreadable folder is
                    // logged and the next component is still tried.
                    try
                    {
                        //Copy ArchiveService logs into temporary folder
                        Log.Debug("Creating of ArchiveService folder started");

                        // With an empty webPath these combined paths are relative and resolve
                        // against the process's current directory.
                        string archiveServiceLogPath = Path.Combine(webPath, "ArchiveService", "Logs");
                        string archiveServiceNewFilePath = Path.Combine(logsPath, "ArchiveService");
                        CopyDirectory(archiveServiceLogPath, archiveServiceNewFilePath, new List<string>());

                        Log.Debug("Creating of ArchiveService folder done");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Creating of ArchiveService folder failed!!!" + ex);
                    }

                    try
                    {
                        //Copy Distribution logs into temporary folder
                        Log.Debug("Creating of Distribution folder started");

                        string distributionLogPath = Path.Combine(webPath, "Distribution", "Logs");
                        string distributionNewFilePath = Path.Combine(logsPath, "Distribution");
                        CopyDirectory(distributionLogPath, distributionNewFilePath, new List<string>());

                        Log.Debug("Creating of Distribution folder done");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Creating of Distribution folder failed!!!" + ex);
                        // Unlike the other components, a Distribution failure is rethrown, so the
                        // outer catch runs the fallback below and the ProcessBridge to Server
                        // copies are skipped.
                        throw ex;
                    }

                    try
                    {
                        //Copy ProcessBridge logs into temporary folder
                        Log.Debug("Creating of ProcessBridge folder started");

                        string processBridgeLogPath = Path.Combine(webPath, "ProcessBridge", "Logs");
                        string processBridgeNewFilePath = Path.Combine(logsPath, "ProcessBridge");
                        CopyDirectory(processBridgeLogPath, processBridgeNewFilePath, new List<string>());

                        Log.Debug("Creating of ProcessBridge folder done");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Creating of ProcessBridge folder failed!!!" + ex);
                    }

                    try
                    {
                        //Copy Admin console logs into temporary folder
                        Log.Debug("Creating of Admin console folder started");

                        string adminconsoleLogPath = Path.Combine(webPath, "WebServer", "Web", "AdminConsole", "Logs");
                        string adminconsoleNewFilePath = Path.Combine(logsPath, "AdminConsole");
                        CopyDirectory(adminconsoleLogPath, adminconsoleNewFilePath, new List<string>());

                        Log.Debug("Creating of Admin console folder done");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Creating of Admin console folder failed!!!" + ex);
                    }

                    try
                    {
                        //Copy Dashboard logs into temporary folder
                        Log.Debug("Creating of Dashboard folder started");

                        string dashboardLogPath = Path.Combine(webPath, "WebServer", "Web", "Dashboard", "Logs");
                        string dashboardNewFilePath = Path.Combine(logsPath, "Dashboard");
                        CopyDirectory(dashboardLogPath, dashboardNewFilePath, new List<string>());

                        Log.Debug("Creating of Dashboard folder done");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Creating of Dashboard folder failed!!!" + ex);
                    }

                    try
                    {
                        //Copy Mobile logs into temporary folder
                        Log.Debug("Creating of Mobile folder started");

                        string mobileLogPath = Path.Combine(webPath, "WebServer", "Web", "MobileService", "Logs");
                        string mobileNewFilePath = Path.Combine(logsPath, "Mobile");
                        CopyDirectory(mobileLogPath, mobileNewFilePath, new List<string>());

                        Log.Debug("Creating of Mobile folder done");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Creating of Mobile folder failed!!!" + ex);
                    }

                    try
                    {
                        //Copy Reporting logs into temporary folder
                        Log.Debug("Creating of Reporting folder started");

                        string reportingLogPath = Path.Combine(webPath, "WebServer", "Web", "Reporting", "Logs");
                        string reportingNewFilePath = Path.Combine(logsPath, "Reporting");
                        CopyDirectory(reportingLogPath, reportingNewFilePath, new List<string>());

                        Log.Debug("Creating of Reporting folder done");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Creating of Reporting folder failed!!!" + ex);
                    }

                    try
                    {
                        //Copy Server logs into temporary folder
                        Log.Debug("Creating of Server folder started");

                        string serverLogPath = Path.Combine(webPath, "WebServer", "Web", "Logs");
                        string serverNewFilePath = Path.Combine(logsPath, "Server");
                        CopyDirectory(serverLogPath, serverNewFilePath, new List<string>());

                        Log.Debug("Creating of Server folder done");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Creating of Server folder failed!!!" + ex);
                    }

                }
                catch (Exception ex)
                {
                    Log.Error("Failed in sending logs to " + email, ex);

                    // this is for backward compatiblity. Not needed with new installations.
                    webPath = HttpContextUtils.GetParameterFromContextParams<string>("MappedPathPrevLogs", "");

                    //Copy Admin console logs into temporary folder
                    Log.Debug("Creating of Admin console folder started");

                    string adminconsoleLogPath = webPath;
                    string adminconsoleNewFilePath = Path.Combine(logsPath, "AdminConsole");
                    // The AdminConsole folder is copied only if it does not exist yet, which
                    // avoids File.Copy collisions with files an earlier copy already placed there.
                    if (!Directory.Exists(adminconsoleNewFilePath))
                    {
                        Directory.CreateDirectory(adminconsoleNewFilePath);
                        CopyDirectory(adminconsoleLogPath, adminconsoleNewFilePath, new List<string>());
                    }

                    Log.Debug("Creating of Admin console folder done");
                }

                // Zip log files
                // create the output file
                var fileToZip = Path.GetTempFileName();

                FastZip fastZip = new FastZip();
                // Recursive zip of the whole temporary folder; the empty file filter includes
                // every file, and the component subfolder names become the top-level folders in
                // the archive.
                fastZip.CreateZip(fileToZip, logsPath, true, string.Empty);

                // The sender comes from the "SystemEmail" server setting with a fixed default; an
                // invalid sender fails the whole call before any mail is sent.
                var from = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("SystemEmail", "dont@reply.me");
                if (!EmailValidator.IsEmailValid(from))
                    throw new LogicException(Validations.ErrorSystemEmailNotValidEmailAddress, ServerErrorCodes.SitaAdminEmailNotValid);

                if (EmailValidator.IsEmailValid(email))
                {
                    var serverName = Environment.MachineName;
                    // The default text reads "SelraNia system logs from server NAME", and the "
                    // from server" part is dropped when the machine name is empty.
                    var alertDetails = new AlertDetails(from, email, (!string.IsNullOrEmpty(message)) ? message : "SelraNia system logs " + (string.IsNullOrEmpty(serverName) ? "" : "from server " + serverName), string.Empty);
                    var attachmentDetails = new AttachmentDetails("SystemLogs.zip", File.ReadAllBytes(fileToZip));
                    alertDetails.Attachments.Add(attachmentDetails);
                    Log.Debug("Sending Logs from: '" + from + "' to: '" + email + "', temp file in: " + fileToZip);
                    GlobalSettings.Logic.AdminLogic.SendSystemAlert(alertDetails);
                }

                // The zip is read again here so the bytes are returned whether or not an email was
                // sent.
                temp = File.ReadAllBytes(fileToZip);
            }
            catch (Exception ex)
            {
                Log.Error("Send Logs has failed to execute! ", ex);
                // Only LogicException, such as the invalid sender error, reaches the caller as is;
                // every other failure is replaced by a generic exception carrying
                // Errors.UnhandledException.
                if (ex is LogicException)
                    throw ex;
                throw new Exception(Errors.UnhandledException);
            }

            Log.Debug("Exiting SendLogs " + "email: " + email);
            return temp;
        }

        /// <summary>
        /// Recursively copies sourceDir's files and subfolders into targetDir, skipping any source
        /// path listed in excludedDirs; the callers in this file always pass an empty list.
        /// </summary>
        private void CopyDirectory(string sourceDir, string targetDir, List<string> excludedDirs)
        {
            if (excludedDirs.Contains(sourceDir)) return;
            // A missing source is created rather than treated as an error, so GetFiles cannot fail
            // for that reason and the target simply ends up empty.
            if (!Directory.Exists(sourceDir))
            {
                Directory.CreateDirectory(sourceDir);
            }
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // Copy files
            DirectoryInfo directoryInfo = new DirectoryInfo(sourceDir);
            FileInfo[] files = directoryInfo.GetFiles();
            foreach (FileInfo file in files)
            {
                File.Copy(file.FullName, Path.Combine(targetDir, Path.GetFileName(file.FullName)));
            }

            // Copy sub directories
            string[] directories = Directory.GetDirectories(sourceDir);
            foreach (string directory in directories)
            {
                // Removing the parent path plus a backslash leaves only the leaf name, e.g.
                // "C:\L\Sub" with parent "C:\L" becomes "Sub" under targetDir.
                string newDir = Path.Combine(targetDir, directory.Replace(Path.GetDirectoryName(directory) + "\\", ""));
                Directory.CreateDirectory(newDir);
                CopyDirectory(directory, newDir, excludedDirs);
            }
        }

        /// <summary>
        /// Mails only the current log file returned by Log.GetLogPath, not the zipped collection,
        /// with the sender's identity in the body.
        /// </summary>
        public void SendLog()
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);

            var logPath = Log.GetLogPath();
            byte[] logFile = File.ReadAllBytes(logPath);
            // Sender and recipient are the same support address from the "SelraNia.Server.Alert"
            // settings, so the message goes to that mailbox.
            var from = GlobalSettings.ServerSettings["SelraNia.Server.Alert"].AsString("SupportServiceEmailAddress");
            var to = from;
            // Lines are separated with CRLF and list the principal's ID, login name and display
            // name.
            var text = "Sent by UserID: " + principal.PrincipalID + "\r\nLoginName: " + principal.LoginName + "\r\nName: " + principal.PrincipalName + "\r\n";
            var alertDetails = new AlertDetails
            {
                From = from,
                To = to,
                Subject = "Dashboard log sent by: " + principal.PrincipalName,
                Body = text,
                Attachments = new List<AttachmentDetails>()
                {
                    new AttachmentDetails("Dashboard.log", logFile)
                }
            };
            // A fresh AdminLogic instance sends this alert, whereas SendLogsInner goes through
            // GlobalSettings.Logic.AdminLogic.
            var logicModal = new AdminLogic();
            logicModal.SendSystemAlert(alertDetails);
        }

        /// <summary>
        /// Logs the user ID with the exception message and stack trace, then rethrows so the caller
        /// still sees the failure.
        /// </summary>
        public void handleException(long userID, Exception e)
        {
            Log.Error(userID + " - " + e.Message + " \n " + e.StackTrace);

            throw e;
        }
    }
}
