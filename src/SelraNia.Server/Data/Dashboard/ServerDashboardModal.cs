/*
 * Builds the data behind two screens: a manager's employee tree and table, and the data an
 * external form needs before it is shown. GetEmployeeTree loads a view's query and gets the
 * delegate's items through GetItemsByManagersTables. It then reads the manager-employee relation
 * rows for those item IDs, and SetTreeHierarchy nests them by matching path strings.
 * GetEmployeeTable returns the same kind of manager table, and a JSON query may replace the stored
 * view's query. GetExternalFormsData checks the form and its template, builds the form config
 * through GetExternalFormsConfig for a principal with ID 1, clears and then loads drafts for the
 * logged-in login name, and adds the header and footer. GetExternalFormsConfig checks the
 * external-forms licence and then gathers many server settings into one MainConfig.
 */
using Dapper;
using SelraNia.Common.Config;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.ExitPoints.Fields;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.JsExitPoints;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Forms;
using SelraNia.Shared.Web.Common.Entities.InfluencingTables;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Users;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Resources;
using NPoco;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Security.Principal;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Logic;
using SelraNia.Server.Web;
using SelraNia.Server.AdminConsole;
using SelraNia.Common.Helpers;
using DataTable = System.Data.DataTable;

namespace SelraNia.Server.Data.Dashboard {
    public partial class ServerDashboardModal:BaseModal {
        /// <summary>
        /// Returns a tree rooted at delegateID. The root has no children when the manager licence
        /// check fails or when no positive item IDs come back. DocIDs is passed through to
        /// GetItemsByManagersTables to narrow the items.
        /// </summary>
        public UsersTreeItem GetEmployeeTree(long delegateID, long viewID, string query, List<long> DocIDs = null) {
            Log.Debug("Entering GetEmployeeTree " + "parameters are: " + "delegateID: " + delegateID + ", " + "viewID: " + viewID);
            bool refreshOnEdit = IsRefreshOnEdit();
            long defaultViewID = -1;
            // A viewID of zero or less uses a new ViewItem instead of loading a stored view for
            // the delegate.
            ViewItem view = viewID > 0 ? DashboardModal.Modal.GetView(delegateID, viewID, refreshOnEdit) : new ViewItem();
            // The date range is recalculated before the query is handed to
            // GetItemsByManagersTables.
            view.Query.DateRange.RecalcDates();

            var principal = PrincipalInfo.GetPrincipal();
            // dashboardPrincipal gives the root node its name. The current user's principal is
            // passed separately as the viewer.
            var dashboardPrincipal = DashboardModal.Modal.GetPrincipal(delegateID);
    
            var connection = GetConn();

            // Only the first returned title is used. When no ABUSERS row matches, the title is an
            // empty string.
            var title = connection.Query<string>("SELECT JobTitle FROM ABUSERS WHERE PrincipalID = " + delegateID).ToList();
           
            var tree = new UsersTreeItem() {
                ID = delegateID,
                Name = dashboardPrincipal.PrincipalName,
                Title = title.Count > 0 ? title[0] : ""
            };

            // Without the managers licence, the code only logs an error and returns the bare root
            // node.
            if (IsManagersDashBoard(delegateID)) {
                var abTable = GetItemsByManagersTables(principal.PrincipalID, delegateID, defaultViewID, view.Query, false, -1, null, -1, -1, ModuleTypeEnum.None, allCards: true, DocIDs: DocIDs);
                // IDs of zero or less are dropped. For example, table IDs 5, -1, 8 give the list
                // [5, 8].
                List<long> itemsIDs = abTable.Table.Select(t => t.ID).Where(id => id > 0).ToList();
                if (itemsIDs.Count > 0) {
                    DynamicParameters parameters = new DynamicParameters();
                    parameters.Add("@DelegateID", delegateID, DbType.Int32, ParameterDirection.Input);

                    // Only relations under this manager whose employee is among the fetched items
                    // are read. The IDs are joined straight into the IN list, for example
                    // "IN(5,8)".
                    string sqlQuery = "SELECT ME.EmployeeID AS ID, ME.Relation, P.PrincipalName AS Name, U.JobTitle AS Title\r\n" +
                                       "FROM ABManagerEmployeeRelations ME JOIN ABPrincipals P ON P.PrincipalID = ME.EmployeeID\r\n" +
                                        "INNER JOIN ABUsers U ON P.PrincipalID = U.PrincipalID\r\n" +
                                        "WHERE ManagerID = @DelegateID AND EmployeeID IN(" + string.Join(",", itemsIDs) + ")";
                    var idList = connection.Query<EmployeeRelationData>(sqlQuery, parameters).ToList();
                    // The root path is the delegate ID in parentheses. Delegate 3 gives "(3)",
                    // which SetTreeHierarchy extends one level at a time.
                    string tempIdList = "(" + tree.ID + ")";
                    SetTreeHierarchy(tree, idList, tempIdList);
                }
            } else {
                Log.Error("No License for managers for user " + delegateID);
            }
            Log.Debug("Exiting GetEmployeeTree");
            return tree;
        }
        /// <summary>
        /// A row is a direct child of the current node when its Relation equals the node's path
        /// plus "(ID)". With root path "(3)", a row with ID 5 and Relation "(3)(5)" becomes a child
        /// of the root, and a row with ID 8 and Relation "(3)(5)(8)" becomes a child of 5. Rows
        /// whose Relation fits no chain from the root never appear. The whole list is scanned again
        /// at every node.
        /// </summary>
        private static void SetTreeHierarchy(UsersTreeItem tree, List<EmployeeRelationData> data, string nodesTree) {
            foreach (EmployeeRelationData itemData in data) {
                if (itemData.Relation == nodesTree + "(" + itemData.ID + ")") {
                    var treeItemChild = new UsersTreeItem() { ID = itemData.ID, Name = itemData.Name , Title = itemData.Title};
                    SetTreeHierarchy(treeItemChild, data, nodesTree + "(" + itemData.ID + ")");
                    // The child's whole subtree is built before the child is attached to its
                    // parent.
                    tree.UsersTreeItems.Add(treeItemChild);
                }
            }
        }
        
        /// <summary>
        /// Returns null when the viewer lacks the managers licence. viewerID drives the licence
        /// check and view loading, while delegateID selects whose items are listed.
        /// </summary>
        public ABTable GetEmployeeTable(long viewerID, long delegateID, long viewID, string query) {
            Log.Debug("Entering GetEmployeeTable " + "parameters are: " + "viewerID: " + viewerID + "delegateID: " + delegateID + ", " + "viewID: " + viewID);

            bool refreshOnEdit = IsRefreshOnEdit();
            long defaultViewID = -1;
            long defaultGroupMemberID = -1;
            ViewItem view = viewID > 0 ? DashboardModal.Modal.GetView(viewerID, viewID, refreshOnEdit) : new ViewItem();

            // A non-empty query string replaces the view's whole query, and its use is logged as
            // AdvancedSearch usage.
            if (!string.IsNullOrEmpty(query)) {
                view.Query = JSONHelper.ToObject<QueryItem>(query);
                FeatureLogic.Instance.LogFeatureUsage(FeatureCode.AdvancedSearch, "0", JSONHelper.ToJSON(query));
            }
            view.Query.DateRange.RecalcDates();
         
            var principal = PrincipalInfo.GetPrincipal();
            ABTable abTable = null;
            if (IsManagersDashBoard(viewerID)) {
                // The current principal's ID, not viewerID, is passed as the first argument.
                abTable = GetItemsByManagersTables(principal.PrincipalID, delegateID, defaultViewID, view.Query);
            }  else {
                Log.Error("No License for managers for user " + viewerID);
            }
           
            Log.Debug("Exiting GetEmployeeTable");
            return abTable;
        }
        /// <summary>
        /// Serialises the result of GetExternalFormsData. Exceptions thrown there are not caught
        /// here.
        /// </summary>
        public string GetExternalFormsDataJSON(long formID) {
            var data = GetExternalFormsData(formID);
            string result = JSONHelper.ToJSONReadOnly(data, false);
            return result;
        }

        /// <summary>
        /// The checks run in order: the form must exist, then be active, then have a usable
        /// template. Each failure throws a LogicException with the same error code.
        /// </summary>
        public ExternalFormsData GetExternalFormsData(long formID) {
            var result = new ExternalFormsData();
            ExternalForm form = null;
            form = WebModal.Modal.GetExternalForm(formID);
            if (form == null) {
                throw new LogicException("GetExternalForm failed!, FormID = " + formID, ServerErrorCodes.GetExternalFormListFailed);
            }
            if (!form.Active) {
                throw new LogicException("ExternalForm is not active!, FormID = " + formID, ServerErrorCodes.GetExternalFormListFailed);
            }
            var template = TemplateModal.Modal.GetTemplate(form.CreateBy.ID, form.TemplateID, true);
            // The template is accepted if it grants a right to the form's creator, or grants
            // principal 1 an Inherited access right.
            if (template == null || template.TemplateRights.Find(tr => tr.PrincipalID == form.CreateBy.ID || (tr.PrincipalID == 1 && tr.AccessRight == (int)AccessRightEnum.Inherited)) == null) {
                throw new LogicException("GetTemplate for ExternalForm failed!, TemplateID = " + form.TemplateID + " FormID = " + formID, ServerErrorCodes.GetExternalFormListFailed);
            }
            // Subtype lists are replaced with empty lists before the template is returned.
            template.SubTypes = new List<SubType>();
            template.ExistingSubTypes = new List<ExistingSubType>();
            // Principal 1 with the User role gets the form's language and date format. It is used
            // for the config and for loading draft items.
            PrincipalItem principal = new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.User.ToString() };
            principal.Lang = form.Language;
            principal.DateFormat = form.DateFormat;

            result.Config = GetExternalFormsConfig(principal);
            // Drafts are cleaned up and loaded only when ValidateUser returns a non-blank login
            // name.
            var loginName = PrincipalInfo.ValidateUser();
            if (!string.IsNullOrWhiteSpace(loginName)) {
                var db = GetDB();
                // Removes this login's drafts for this form when the document is not Sent or sits
                // in folder 101. Because the delete runs first, the select below sees only the
                // rows that remain.
                string removeItemsQuery = "\r\ndelete from ABExternalDraftItems" +
                   "\r\nwhere ID in" +
                   "\r\n(" +
                   "\r\n\tselect ID from ABExternalDraftItems ed inner join ABDocs d ON ed.DocID = d.DocID inner join ABDocPrincipals dp on d.DocID = dp.DocID and d.CreatedBy = dp.PrincipalID" +
                   "\r\n\twhere ed.LoginName = @0 and (d.[Status] != " + (int)DocumentStatusEnum.Sent + " or FolderID = 101) and ed.FormID = " + formID +
                   "\r\n)";
                // The login name is bound as parameter @0. The form ID and status values are built
                // into the SQL text.
                db.Execute(removeItemsQuery, loginName);

                // Selects the opposite of the delete condition: Sent documents outside folder 101.
                string itemsQuery = "select ed.DocID" +
                    "\r\nfrom ABExternalDraftItems ed inner join ABDocs d ON ed.DocID = d.DocID inner join ABDocPrincipals dp on d.DocID = dp.DocID and d.CreatedBy = dp.PrincipalID" +
                    "\r\nwhere ed.LoginName = @0 and d.[Status] = " + (int)DocumentStatusEnum.Sent + " and FolderID != 101 and ed.FormID = " + formID;
                var ids = db.Fetch<long>(itemsQuery, loginName);
                if (ids != null && ids.Count > 0) {
                    foreach (var id in ids) {
                        // Each draft item is loaded as principal 1, not as the logged-in user.
                        result.DraftItemsList.Add(WebModal.Modal.GetItem(principal, 1, id));
                    }
                }

                // When the form has an editor field, the config's principal becomes the real user,
                // fetched or created, with the form's language and date format copied over.
                if (!string.IsNullOrEmpty(form.EditorField)) {
                    var user = PrincipalInfo.GetPrincipalAndCreatedIfNotExist();
                    if (user != null) {
                        user.Lang = form.Language;
                        user.DateFormat = form.DateFormat;
                        result.Config.Principal = user;
                    }
                }
            }
            result.Form = form;
            result.Template = template;

            // The header and footer are fetched only when their attachment IDs are positive.
            if (form.Header.ID > 0) {
                result.Header = WebModal.Modal.GetAttachment(form.Header.ID);
            }

            if (form.Footer.ID > 0) {
                result.Footer = WebModal.Modal.GetAttachment(form.Footer.ID);
            }
            return result;
        }

        /// <summary>
        /// Throws LicenseException when principal.PrincipalID has no external-forms licence. The
        /// files-modal start may already have begun on its own thread by then.
        /// </summary>
        public MainConfig GetExternalFormsConfig(PrincipalItem principal) {
            if (!FilesModal.IsInitialized) {
                // The files modal is started on a new thread that is not joined. It runs alongside
                // the rest of this method and is not awaited.
                var t2 = new System.Threading.Thread(InitFilesModal);
                t2.Start();
            }


            #region License
            var isLicenseExternalForms = AdminModal.LicenseLogic.IsLicenseExternalForms(principal.PrincipalID);
            if (!isLicenseExternalForms) {
                throw new LicenseException(GetType(), this, "You do not have any License");
            }
            #endregion

            JavaScriptExitPoints jSEP = new JavaScriptExitPoints();
            var exitPoints = jSEP.GetAll();




            int minCharUserSearch = MinCharsUserSearch();
            bool allowNonTypeItems = AllowNonTypeItems();
            bool allowSplitItem = AllowSplitItem();
            bool refreshOnEdit = IsRefreshOnEdit();
            int dashboardMaxEntries = GetDashboardMaxEntries();
            int viewMaxFields = GetViewMaxFields();
            string dispatcherTypeID = DispatcherTypeID();
            int maxItemsQueueSize = MaxItemsQueueSize();
            bool limitTeamItemRecipientsToTeamMembers = LimitTeamItemRecipientsToTeamMembers();
            var attachmentPageOrientation = AttachmentPageOrientation();
            int subjectMaxChars = GetSubjectMaxChars();
            var helpUrl = HelpUrl();
            bool displayEmptyStatusBars = DisplayEmptyStatusBars();
            var isAllowChangeFromUser = GetAllowChangeFromUser();
            int autoLogOutPeriod = AutoLogOutPeriod();
            bool isADAuth = IsADAuth();
            bool isAdfsAuth = IsAdfsAuth();

            #region LoginDomains
            // Login domains stay an empty list unless AD authentication is on.
            List<IDNameItem> loginDomains = new List<IDNameItem>();
            string userSearchDelimiter = SettingsModal.Modal.GetServerSettings("UserSearchDelimiter", ";");
            #endregion

            var addPrintPreviewToMailBody = SettingsModal.Modal.GetServerSettings("AddPrintPreviewToMailBody", false);
            var showUserPickerInEdit = SettingsModal.Modal.GetServerSettings("ShowUserPickerInEdit", true);
            var hasCreatorAdminRight = SettingsModal.Modal.GetServerSettings("HasCreatorAdminRight", true);
            var docPublishRequestInterval = SettingsModal.Modal.GetServerSettings("DocPublishRequestInterval", 2);
            var asyncMode = SettingsModal.Modal.GetServerSettings("AsyncMode", false);
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The Version field comes from the file version of the executing assembly's file.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

            var linkAttachmentPrefix = SettingsModal.Modal.GetServerSettings("LinkAttachmentPrefix", "");
            var languages = GetLanguages();

            if (isADAuth) {
                loginDomains = GetLoginDomains();
            }
            var conf = new MainConfig {
                AllowNonTypeItems = allowNonTypeItems,
                AllowSplitItem = allowSplitItem,
                Principal = principal,
                MaxItemsQueueSize = maxItemsQueueSize,
                IsRefreshOnEdit = refreshOnEdit,
                DashboardMaxEntries = dashboardMaxEntries,
                DispatcherTypeID = dispatcherTypeID,
                GroupMembers = GroupMembers(),
                Labels = GetLabels(),
                ViewMaxFields = viewMaxFields,
                GroupFieldID = GroupFieldID(),
                DepartmentFieldID = DepartmentFieldID(),
                NextFireTimeFieldID = NextFireTimeFieldID(),
                RecurrenceFieldID = RecurrenceFieldID(),
                RecurrenceIntervalFieldID = RecurrenceIntervalFieldID(),
                RecurrenceDateFieldID = RecurrenceDateFieldID(),
                HelpUrl = helpUrl,
                AutoRefreshTime = AutoRefreshTime(),
                LimitTeamItemRecipientsToTeamMembers = limitTeamItemRecipientsToTeamMembers,
                AttachmentPageOrientation = attachmentPageOrientation,
                HasCustomerInfluencingTables = InfluencingModal.Modal.HasCustomerInfluencingTables(),
                SubjectMaxChars = subjectMaxChars,
                DisplayEmptyStatusBars = displayEmptyStatusBars,
                UseDateTime = UseDateTime(),

                ExitPoints = ExitPointsManager.Instance.LoadModules<IFieldsEvents>().ConvertAll(i => i.Name),
                AllowChangeFromUser = isAllowChangeFromUser,

                EditExistingSubTypes = EditExistingSubTypes(),
                MinCharsUserSearch = minCharUserSearch,
                EncodeDashboardUrl = SettingsModal.Modal.GetServerSettings("EncodeDashboardUrl", true),
                Folders = GlobalSettings.Logic.FolderLogic.GetUserFolders(principal.PrincipalID, false),
                TopDisplayedActivities = TopDisplayedActivities(),
                JsExitPoints = exitPoints,
                HideSearchBoxInSubMenus = SettingsModal.Modal.GetServerSettings("HideSearchBoxInSubMenus", false),
                AllowToChangeLangInDocs = SettingsModal.Modal.GetServerSettings("AllowToChangeLangInDocs", false),
                RamdorIntegration = SettingsModal.Modal.GetServerSettings("RamdorIntegration", false),
                IsADAuth = isADAuth,
                LoginDomains = loginDomains,
                AutoLogOutPeriod = autoLogOutPeriod,
                DisableOnValues = GetDisableOnValues(),
                Employees = GetEmployees(principal.PrincipalID, true),
                UserSearchDelimiter = userSearchDelimiter,
                AddPrintPreviewToMailBody = addPrintPreviewToMailBody,
                ShowUserPickerInEdit = showUserPickerInEdit,
                HasCreatorAdminRight = hasCreatorAdminRight,
                Version = fileVersionInfo.FileVersion,
                DocPublishRequestInterval = docPublishRequestInterval,
                AsyncMode = asyncMode,
                LinkAttachmentPrefix = linkAttachmentPrefix,
                Languages = languages,
                IsLicenseExternalForms = isLicenseExternalForms,
            };
            // Runs after construction so that the language follows the principal set in the
            // config.
            conf.UpdateLangFromPrincipal();
            return conf;
        }
        /// <summary>
        /// Uses the current request's principal and passes it to the GetConfig overload that takes
        /// a principal.
        /// </summary>
        public MainConfig GetConfig() {
            PrincipalItem user = PrincipalInfo.GetPrincipal();
            return GetConfig(user);
        }

        /// <summary>
        /// Entry point for the background thread started in GetExternalFormsConfig.
        /// </summary>
        void InitFilesModal() {
            FilesModal.Modal.KickStart();
        }
    }
}
