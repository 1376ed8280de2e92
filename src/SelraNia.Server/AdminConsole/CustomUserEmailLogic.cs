/*
 * Generates a random password for a user, saves it and emails an invitation built from HTML
 * templates on disk. SendPasswordEmail drives the flow: it looks up the user within the caller's
 * sub-domain, sets and persists a new password, then calls SendEmail. SendEmail picks the web or
 * client template, fills its placeholders and sends it from the support address. Template files
 * are resolved relative to the application's base directory under AdminConsole\Templates. The
 * support address is read from server settings once and cached in a shared static field.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations;
using static SelraNia.Server.Common.StaticFields.StaticFields;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using User = SelraNia.Shared.Web.Common.Entities.Admin.User;

namespace SelraNia.Server.AdminConsole
{
    public class CustomUserEmailLogic : UsersLogic
    {
        #region Properties

        /// <summary>
        /// Only a null cached value triggers a settings read, so an empty address returned from
        /// settings is cached as well and not read again.
        /// </summary>
        public string SupportEmail => AdminStaticFields.SupportEmail ?? (AdminStaticFields.SupportEmail = SettingsModal.Modal.GetServerSettings("CompanyHelpdeskEmailAddress", ""));

        #endregion


        #region Fields

        private string BaseFolder = AppDomain.CurrentDomain.BaseDirectory;
        private string TemplatesFolder = @"Templates\";

        private const string MAIL_SUBJECT = "Welcome to SelraNia!";
        private const string URL_DOWNLOAD = @"/download/SelraNia Client.exe";
        private const string INVITATION_EMAIL_CLIENT_FILE = @"InvitationEmailClient.html";
        private const string INVITATION_EMAIL_WEB_FILE = @"InvitationEmailWeb.html";
        private const string PASSWORD_CHANGE_EMAIL_FILE = @"PasswordChangeEmail.html";
        private const string CHANGE_PASSWORD_PAGE = @"/WebPages/ChangePassword.aspx?UserID=";
        #endregion

        #region Methods
        public string GeneratePassword()
        {
            byte[] bytes = new byte[8];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // Eight random bytes become 16 lowercase hex characters: BitConverter gives
            // "0A-FF-..." and removing the dashes and lowercasing yields "0aff...".
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

        public void SendPasswordEmail(long principalID)
        {
            Log.ServerLog.Debug("SendPasswordEmail PrincipalID: " + principalID);

            var currentUserPrincipal = PrincipalInfo.GetPrincipal(false, false);
            var admUser = AdminModal.UsersLogic.GetFullPrincipal(principalID, true, currentUserPrincipal.SubDomainID);
            if (admUser != null)
            {
                var user = new User(admUser);
                // This return happens before any password is generated, so a user without an email
                // address keeps the existing password.
                if (user.Emails == null || !user.Emails.Any())
                {
                    Log.ServerLog.Error("SendPasswordEmail no email address for PrincipalID: " + principalID);
                    return;
                }
                user.Password = GeneratePassword();
                // The new password is stored before the email containing it is built and sent.
                UpdateUserOrGroupInfo(user);
                AdminModal.CustomUserEmailLogic.SendEmail(user);
                FeatureLogic.Instance.LogFeatureUsage(SelraNia.Common.Logging.FeatureCode.AddUser, principalID);
            }
        }

        public void SendEmail(User user)
        {
            bool ramdorIntegration = SettingsModal.Modal.GetServerSettings("RamdorIntegration", false);

            // With the RamdorIntegration setting on, nothing is sent. Otherwise the message goes
            // only to the user's first email address.
            if (!ramdorIntegration)
            {
                var message = GetTemplate(user);
                AdminModal.EmailLogic.SendSystemAlert(SupportEmail, user.Emails[0].Email, MAIL_SUBJECT, message);
            }
            
        }

        private string GetTemplate(User user)
        {
            string webUrl = SettingsModal.Modal.GetServerSettings("WebUrl", "");
            string webUrlCustom = SettingsModal.Modal.GetServerSettings("WebUrlCustom", "");

            string fileName = INVITATION_EMAIL_WEB_FILE;

            string endPoint = webUrlCustom + "/Dashboard/";

            // Smart clients get the client template and an escaped download link on WebUrl. All
            // other client types get the web template pointing at the Dashboard path under
            // WebUrlCustom.
            if (user.ClientType == SelraNia.Common.Types.ClientType.Smart)
            {
                fileName = INVITATION_EMAIL_CLIENT_FILE;
                endPoint = Uri.EscapeUriString(webUrl + URL_DOWNLOAD);
            }
            // The [ChangePasswordUrl] placeholder receives the whole rendered password-change
            // template, and it is left empty for NT users.
            string changePasswordUrl = (user.IsNT) ? string.Empty : GetChangePasswordUrl(user, webUrlCustom);


            string message = GetTemplateText(fileName);
            string logoUrl = webUrl + "/Images/SelraNia.gif";
            message = message.Replace("[Logo]", logoUrl).Replace("[Url]", endPoint).Replace("[ChangePasswordUrl]", changePasswordUrl);
            return message;
        }

        private string GetChangePasswordUrl(User user, string webUrl)
        {
            string template = GetTemplateText(PASSWORD_CHANGE_EMAIL_FILE);
            // Fills in the user name, the plain new password, a change-password link ending in the
            // PrincipalID, and the support address as the reply address.
            template = template.Replace("[USER_NAME]", user.UserName).Replace("[NEW_PASSWORD]", user.Password)
                .Replace("[CHANGE_URL]", webUrl + CHANGE_PASSWORD_PAGE + user.PrincipalID)
                .Replace("[REPLY_EMAIL]", SupportEmail);

            return template;
        }

        private string GetTemplateText(string fileName)
        {
            string fileContent = "";
            string baseFolder = BaseFolder;
            // Strips a dashboard segment from the base path, lowercasing the path when one is
            // found, then adds AdminConsole unless it is already present. For example,
            // C:\Site\Dashboard\ becomes c:\site\AdminConsole\Templates\ plus the file name.
            if (baseFolder.ToLower().Contains("/dashboard"))
            {
                baseFolder = baseFolder.ToLower().Replace("/dashboard", "");
            }
            if (baseFolder.ToLower().Contains("\\dashboard"))
            {
                baseFolder = baseFolder.ToLower().Replace("\\dashboard", "");
            }
            if (!baseFolder.ToLower().Contains("adminconsole"))
            {
                baseFolder = Path.Combine(baseFolder, "AdminConsole");
            }
            baseFolder = Path.Combine(baseFolder, TemplatesFolder) + fileName;
            if (File.Exists(baseFolder))
            {
                fileContent = File.ReadAllText(baseFolder);
            }
            else
            {                
                // A missing template is only logged, and callers then get an empty string, so the
                // email body ends up empty.
                Log.ServerLog.Error("File not exists: " + baseFolder);
            }
            return fileContent;
        }

        #endregion
    }
}
