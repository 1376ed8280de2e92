/*
 * Dashboard HTTP handlers, each deriving from HandlerBase and overriding HandleRequest. Each one
 * reads named request values with GetValue, where long IDs default to -1 and strings to empty. It
 * passes them to folder, item, template, user or file logic, serializes the returned value to JSON
 * and writes it to the response. The handlers share no fields; any state lives in the logic and
 * modal objects they call. Two handlers call SetThreadSession with the delegate ID and the current
 * principal before moving or linking items. Upload handlers strip any backslash path from posted
 * file names, check the extension and turn the stream into HTML or attachment bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using System.Web;
using NetSqlAzMan;
using SelraNia.Common.Types;
using SelraNia.Server.Logic;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using SelraNia.Server;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Helpers;
using NetSqlAzMan.Interfaces;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    /// <summary>
    /// Deletes a folder for the delegate and writes the boolean from DeleteFolder as JSON. A
    /// DelegateID or FolderID absent from the request arrives as -1 and is passed on unchanged.
    /// </summary>
    public class DeleteFolderHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);

            long folderID = context.GetValue("FolderID", -1L);

            bool isSuccess = SelraNia.Common.Config.GlobalSettings.Logic.FolderLogic.DeleteFolder(delegateID, folderID);

            string result = isSuccess.ToJSON();

            context.Write(result);
        }
    }

    public class CreateFolderHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);

            string label = context.GetValue("Label", "");

            // The Label value carries a serialized FolderItem, not plain text. Its FolderID,
            // ParentFolderID and Name are the arguments to CreateFolder.
            SelraNia.Common.Entities.FolderItem folderItem = label.ToObject<SelraNia.Common.Entities.FolderItem>();


            // The folder ID returned by CreateFolder is the whole response.
            long folderID = SelraNia.Common.Config.GlobalSettings.Logic.FolderLogic.CreateFolder(folderItem.FolderID, delegateID, folderItem.ParentFolderID, folderItem.Name);

            string result = folderID.ToJSON();

            context.Write(result);
        }
    }

    /// <summary>
    /// Returns the user list for a group, and the Refresh flag is passed straight to GetUsersData.
    /// </summary>
    public class GetUsersHandlerForList : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long groupID = context.GetValue("GroupID", -1L);

            long delegateID = context.GetValue("DelegateID", -1L);

            bool refresh = context.GetValue("Refresh", false);

            bool limitToTeamMembers = Server.Data.Dashboard.DashboardModal.Modal.LimitTeamItemRecipientsToTeamMembers();

            bool ramdorIntegration = Server.Data.Dashboard.DashboardModal.Modal.RamdorIntegration();

            // With Ramdor integration on and no positive GroupID, the list is limited to team
            // members even when the LimitTeamItemRecipientsToTeamMembers setting is off. For
            // example, RamdorIntegration true and GroupID -1 give limitToTeamMembers true, while
            // GroupID 12 keeps the setting's own value.
            if (ramdorIntegration && groupID <= 0)
            {
                limitToTeamMembers = true;
            }

            List<DataUserForList> data = Server.Data.Dashboard.UserModal.Modal.GetUsersData(delegateID, groupID, limitToTeamMembers, refresh, ramdorIntegration);
            
            string result = data.ToJSON();

            context.Write(result);
        }
    }

    public class MoveItemToFolderHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);

            long docID = context.GetValue("DocID", -1L);

            long oldFolderID = context.GetValue("OldFolderID", -1L);

            long newFolderID = context.GetValue("NewFolderID", -1L);


            // The current principal is read and bound with the delegate ID to the thread session
            // before MoveToFolder runs, and in that order.
            PrincipalItem principal = Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal(false, false);
            Server.Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(delegateID, principal.PrincipalID);

            // The single DocID is wrapped in a one-element list because MoveToFolder takes a list
            // of documents. OldFolderID is passed as the folder the document leaves.
            bool result = SelraNia.Common.Config.GlobalSettings.Logic.FolderLogic.MoveToFolder(delegateID, new List<long>() { docID }, newFolderID, oldFolderID);

            string resultjson = result.ToJSON();

            context.Write(resultjson);
        }
    }

    public class RemoveSubItemHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);

            long parentID = context.GetValue("ParentID", -1L);

            long childID = context.GetValue("ChildID", -1L);


            bool isSucceeded = Server.Data.Dashboard.ItemModal.Modal.RemoveSubItem(delegateID, parentID, childID);

            // The boolean is wrapped so the JSON carries an IsSucceeded property rather than a
            // bare value.
            var successResult = new { IsSucceeded = isSucceeded };
            string successResultStr = successResult.ToJSON();

            context.Write(successResultStr);
        }
    }



    /// <summary>
    /// Converts uploaded Word files to HTML and writes each result to the response as JSON.
    /// </summary>
    public class GetHtmlFromWordHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string fileNameWithoutPath = string.Empty;

            // Each non-empty file is converted and written in turn, so several files produce
            // several JSON values written back to back. Null or zero-length files are skipped
            // without error.
            for (int i = 0; i < context.Request.Files.Count; i++)
            {
                HttpPostedFile file = context.Request.Files[i];

                if (file != null && file.ContentLength != 0)
                {
                    string fileName = string.Empty;

                    // When the Browser parameter is IE the name is always split on backslashes;
                    // otherwise it is split only if it contains one. Either way C:\docs\a.docx
                    // becomes a.docx and a bare a.docx stays unchanged.
                    if (Server.Utilities.HttpContextUtils.GetParameterFromContextParams("Browser", "").ToUpper() == "IE")
                    {
                        string[] segments = file.FileName.Split('\\');
                        fileName = segments[segments.Length - 1];
                    }
                    else
                    {
                        fileName = file.FileName;
                        if (fileName.Contains("\\"))
                        {
                            string[] segments = fileName.Split('\\');
                            fileName = segments[segments.Length - 1];
                        }
                    }

                    // A non-Word name stops the whole request with a LogicException. Files before
                    // it have already been written and files after it are not processed.
                    if (!IsWordFile(fileName))
                    {
                        throw new LogicException(Shared.Web.Resources.WebCaptions.AttachmentsNotAllowed + " " + fileName, ServerErrorCodes.AttachmentNotAllowed);

                    }

                    string html = Server.Data.Dashboard.FilesModal.Modal.GetWordHtml(file.InputStream, file.ContentLength);

                    string jsonRes = html.ToJSONReadOnly(true);
                    context.Write(jsonRes);
                }
            }
        }

        /// <summary>
        /// Judges only the ending of the name, ignoring case, and accepts .doc, .docx, .dot and
        /// .dotx. Null or empty names return false. For example, Report.DOCX passes and report.pdf
        /// does not.
        /// </summary>
        private bool IsWordFile(string fileName)
        {
            bool result = false;
            if (!string.IsNullOrEmpty(fileName))
            {
                if (fileName.ToLower().EndsWith(".doc") || fileName.ToLower().EndsWith(".docx") || fileName.ToLower().EndsWith(".dot") || fileName.ToLower().EndsWith(".dotx"))
                {
                    result = true;
                }
            }
            return result;
        }
    }


    /// <summary>
    /// Merges the posted defaults for one field into the template's stored defaults, then saves and
    /// returns the merged set.
    /// </summary>
    public class SaveFieldsDefaultsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long templateID = context.GetValue("TemplateID", -1L);

            long fieldID = context.GetValue("FieldID", -1L);

            string jsonFielsDefaults = context.GetValue("FieldsDefaults", "");

            var items = jsonFielsDefaults.ToObject<List<Shared.Web.Common.Entities.Templates.FieldDefaults>>();

            // Posted entries with FieldID -1 are dropped before any decoding or merging.
            items.RemoveAll((i) => i.FieldID == -1);

            Shared.Web.Common.Entities.Templates.FullTemplate template = SelraNia.Server.Data.Dashboard.TemplateModal.Modal.GetTemplate(delegateID, templateID, false);

            items.ForEach((fieldDefault) =>
            {
                // Entries with CustomFieldID -1 are decoded only when their Name is Description.
                // Other entries look up the template field whose FieldID equals their
                // CustomFieldID. They are decoded only when that field has DataType 4 and Extra
                // "1", and a field not found leaves the value untouched.
                if (fieldDefault.CustomFieldID == -1)
                {
                    if (fieldDefault.Name == "Description")
                    {
                        fieldDefault.Value = HtmlHelper.DecodeHtml(fieldDefault.Value);
                    }
                }
                else
                {
                    Shared.Web.Common.Entities.Templates.Field field = template.Fields.Find((f) => { return f.FieldID == fieldDefault.CustomFieldID; });
                    if (field != null)
                    {
                        if (field.DataType == 4 && field.Extra == "1")
                        {
                            fieldDefault.Value = HtmlHelper.DecodeHtml(fieldDefault.Value);
                        }
                    }
                }

            });


            // Stored defaults are appended unless they belong to the posted FieldID, so the posted
            // entries replace the old ones for that field. Stored entries with FieldID -1 always
            // carry over. Example: with stored defaults for fields 5 and 7 and posted FieldID 5,
            // the entry for 7 is kept and the entry for 5 is replaced by the posted list.
            template.FieldDefaults.ForEach((i) =>
            {
                if (i.FieldID == -1 || i.FieldID != fieldID)
                {
                    items.Add(i);
                }
            });

            // Lookup of template fields by FieldID for SaveFieldDefaults. A duplicate FieldID
            // keeps the last field instead of throwing, because the indexer overwrites.
            Dictionary<long, Shared.Web.Common.Entities.Templates.Field> fieldsDic = new Dictionary<long, Shared.Web.Common.Entities.Templates.Field>();
            template.Fields.ForEach((i) =>
            {
                fieldsDic[i.FieldID] = i;
            });

            // The merged list is saved, not just the posted entries, and the same list is echoed
            // back as JSON.
            Server.Data.Dashboard.TemplateModal.Modal.SaveFieldDefaults(delegateID, templateID, items, null, null, fieldsDic);

            string jsonRes = items.ToJSON();

            context.Write(jsonRes);

        }
    }

    /// <summary>
    /// Without a Fields value it writes an empty list and never calls GetFieldsValuesFromExitPoint.
    /// The ExitPoint value is passed on even when empty.
    /// </summary>
    public class GetFieldsExitPointDataHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string exitPoint = context.GetValue("ExitPoint", "");
            string fieldsJSON = context.GetValue("Fields", "");

            List<List<IDValue>> resultList = new List<List<IDValue>>();

            if (!string.IsNullOrEmpty(fieldsJSON))
            {
                List<IDValue> fields = fieldsJSON.ToObject<List<IDValue>>();
                resultList = Server.Data.Dashboard.TemplateModal.Modal.GetFieldsValuesFromExitPoint(exitPoint, fields);
            }

            string jsonRes = resultList.ToJSON();

            context.Write(jsonRes);

        }
    }

    /// <summary>
    /// Links each posted child document under a parent item and returns the parent loaded again.
    /// </summary>
    public class AddItemsToParentHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);

            long parentDocID = context.GetValue("ParentDocID", -1L);

            // ChildDocIDs defaults to "[]", so when the value is absent the list parses as empty
            // and no child is linked.
            string childsDocs = context.GetValue("ChildDocIDs", "[]");

            List<long> childDocIDs = childsDocs.ToObject<List<long>>();

            PrincipalItem principal = Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal(false, false);
            Server.Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(delegateID, principal.PrincipalID);

            // The parent is loaded once before the loop and the same object is passed to every
            // AddToParent call.
            Item parentItem = Server.Data.Dashboard.WebModal.Modal.GetItem(delegateID, parentDocID, true, -1);

            foreach (long childDocID in childDocIDs)
            {
                Item childItem = Server.Data.Dashboard.WebModal.Modal.GetItem(delegateID, childDocID, false, -1);

                Server.Data.Dashboard.WebModal.Modal.AddToParent(parentItem, childItem, true);
            }

            // After all links are made, the parent is fetched again through the longer overload,
            // and that fresh copy is what gets serialized.
            parentItem = Server.Data.Dashboard.WebModal.Modal.GetItem(delegateID, parentDocID, true, -1, false, null, null, true);


            string result = parentItem.ToJSON();

            context.Write(result);

            // The JSON already written is also passed to context.Debug together with the delegate
            // ID.
            context.Debug(delegateID, result);

        }


    }

    /// <summary>
    /// Lists a principal's folders, with PrincipalID defaulting to -1 when absent.
    /// </summary>
    public class GetUserLabelsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {

            long principalID = context.GetValue("PrincipalID", -1L);

            List<SelraNia.Common.Entities.FolderItem> folders = SelraNia.Common.Config.GlobalSettings.Logic.FolderLogic.GetUserFolders(principalID, false);

            string result = folders.ToJSON();

            context.Write(result);
        }
    }

    public class SetItemsReadHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {


            long delegateID = context.GetValue("DelegateID", -1L);

            string docIDs = context.GetValue("DocIDs", "");

            bool isRead = context.GetValue("IsRead", true);

            // DocIDs is comma-separated and empty segments are dropped, so "3,,8," gives [3, 8]. A
            // non-numeric segment makes long.Parse throw before SetIsRead is called.
            List<long> slctsIDs = docIDs.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList().ConvertAll<long>(new Converter<string, long>(long.Parse));

            Server.Data.Dashboard.WebModal.Modal.SetIsRead(delegateID, slctsIDs, isRead);

            List<Item> items = new List<Item>();

            // Each ID is removed from EntityBaseCache and then read again after SetIsRead. The
            // reloaded items are returned in the order the IDs were posted.
            slctsIDs.ForEach((i) =>
            {
                EntityBaseCache<Item>.RemoveItem(i);

                Item item = Server.Data.Dashboard.WebModal.Modal.GetItem(delegateID, i, false, -1);

                items.Add(item);
            });



            string result = items.ToJSON();

            context.Write(result);

        }
    }

    /// <summary>
    /// Sets a list's active flag. IsTrue defaults to true when absent, and the result is returned
    /// as a Success property.
    /// </summary>
    public class SetActiveListHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);

            long listID = context.GetValue("ListID", -1L);

            bool isTrue = context.GetValue("IsTrue", true);

            bool res = Server.Data.Dashboard.TemplateModal.Modal.SetActiveList(delegateID, listID, isTrue);

            var successResult = new { Success = res };
            string successResultStr = successResult.ToJSON();

            context.Write(successResultStr);
        }
    }


    /// <summary>
    /// Gathers an optional URL attachment and the uploaded files as template attachments. They are
    /// stored through AddAttachments for an existing template, or only converted and returned when
    /// there is none.
    /// </summary>
    public class AddAttachmentToTemplateHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);

            long templateID = context.GetValue("TemplateID", -1L);

            string name = context.GetValue("Name", "");

            string url = context.GetValue("Url", "");

            // The "type" value chooses the attachment kind: "docx", "preview", "notification" or
            // any other value for a plain file.
            string isJustTemplate = context.GetValue("type", "");

            string lang = context.GetValue("lang", "");

            List<Shared.Web.Common.Entities.Templates.TemplateAttachment> attchs = new List<Shared.Web.Common.Entities.Templates.TemplateAttachment>();

            List<string> illegalAttachments = new List<string>();
            // A URL attachment is added only when both Name and Url are non-empty. It becomes
            // URLDoc with type docx and URL otherwise.
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(url))
            {
                AttachmentTypeEnum attachmentTypeEnum = AttachmentTypeEnum.URL;
                if (isJustTemplate == "docx")
                {
                    attachmentTypeEnum = AttachmentTypeEnum.URLDoc;
                }
                Shared.Web.Common.Entities.Templates.TemplateAttachment att2 = new Shared.Web.Common.Entities.Templates.TemplateAttachment()
                {
                    AttachID = -1,
                    Name = name,
                    AttachType = attachmentTypeEnum,
                    Url = url
                };
                attchs.Add(att2);
            }

            for (int i = 0; i < context.Request.Files.Count; i++)
            {
                HttpPostedFile file = context.Request.Files[i];

                // Here a null or zero-length file fails the whole request instead of being
                // skipped.
                if (file == null || file.ContentLength == 0)
                {
                    throw new LogicException(SelraNia.Shared.Web.Resources.WebCaptions.EmptyDoc, ServerErrorCodes.Generate);
                }

                string fileName = string.Empty;

                if (Server.Utilities.HttpContextUtils.GetParameterFromContextParams("Browser", "").ToUpper() == "IE")
                {
                    string[] segments = file.FileName.Split('\\');
                    fileName = segments[segments.Length - 1];
                }
                else
                {
                    fileName = file.FileName;
                    if (fileName.Contains("\\"))
                    {
                        string[] segments = fileName.Split('\\');
                        fileName = segments[segments.Length - 1];
                    }
                }

                bool isLegal = Server.Data.Dashboard.WebModal.Modal.IsLegalAttachment(fileName);

                // With several files, an illegal name is skipped and later reported in the
                // IllegalAttachments header. When it is the only file, the request fails instead.
                if (!isLegal)
                {
                    illegalAttachments.Add(fileName);
                    if (context.Request.Files.Count == 1)
                    {
                        throw new LogicException(SelraNia.Shared.Web.Resources.WebCaptions.AttachmentsNotAllowed + " " + fileName, ServerErrorCodes.Generate);
                    }
                    continue;
                }

                AttachmentTypeEnum atachType = AttachmentTypeEnum.File;

                // Typed uploads must also match an extension. docx accepts only .dot and .dotx;
                // preview and notification accept .doc, .docx, .dot and .dotx. A mismatch throws
                // even when several files were posted. Example: type preview with a.docx gives
                // PreviewTemplate, while type docx with a.docx throws.
                if (isJustTemplate == "docx" || isJustTemplate == "preview" || isJustTemplate == "notification")
                {
                    string ext = Path.GetExtension(fileName).ToLower();

                    if ((isJustTemplate == "docx" && (ext != ".dot" && ext != ".dotx")) || ((isJustTemplate == "preview" || isJustTemplate == "notification") && (ext != ".dot" && ext != ".dotx" && ext != ".doc" && ext != ".docx")))
                    {
                        throw new LogicException(SelraNia.Shared.Web.Resources.WebCaptions.AttachmentsNotAllowed + " " + fileName, ServerErrorCodes.Generate);
                    }

                    if (isJustTemplate == "docx")
                    {
                        atachType = AttachmentTypeEnum.FileDoc;
                    }

                    if (isJustTemplate == "preview")
                    {
                        atachType = AttachmentTypeEnum.PreviewTemplate;
                    }

                    if (isJustTemplate == "notification")
                    {
                        atachType = AttachmentTypeEnum.NotificationTemplate;
                    }
                }

                // Reads ContentLength bytes of the upload into the attachment.
                byte[] binaryData = GetBinaryData(file.InputStream, file.ContentLength);

                Shared.Web.Common.Entities.Templates.TemplateAttachment att = new Shared.Web.Common.Entities.Templates.TemplateAttachment()
                {
                    AttachID = -1,
                    Name = fileName,
                    AttachType = atachType,
                    BinaryData = binaryData
                };
                attchs.Add(att);

            }
            // A positive TemplateID means an existing template, and the list AddAttachments
            // returns replaces the local one. Otherwise nothing is stored. Preview and
            // notification entries are copied into PreviewAttachment and NotificationAttachment
            // objects whose Interface is lang, and the other entries pass through unchanged.
            if (templateID > 0)
            {
                attchs = Server.Data.Dashboard.TemplateModal.Modal.AddAttachments(delegateID, templateID, attchs, isJustTemplate, lang);
            }
            else
            {
                List<Shared.Web.Common.Entities.Templates.TemplateAttachment> attchs2 = new List<Shared.Web.Common.Entities.Templates.TemplateAttachment>();
                foreach (var attch in attchs)
                {
                    switch (attch.AttachType)
                    {
                        case AttachmentTypeEnum.PreviewTemplate:
                            attchs2.Add(
                                new Shared.Web.Common.Entities.Templates.PreviewAttachment()
                                {
                                    AttachID = attch.AttachID,
                                    AttachType = attch.AttachType,
                                    BinaryData = attch.BinaryData,
                                    Interface = lang,
                                    Name = attch.Name,
                                    TemplateID = attch.TemplateID,
                                    Url = attch.Url
                                }
                            );
                            break;
                        case AttachmentTypeEnum.NotificationTemplate:
                            attchs2.Add(
                                new Shared.Web.Common.Entities.Templates.NotificationAttachment()
                                {
                                    AttachID = attch.AttachID,
                                    AttachType = attch.AttachType,
                                    BinaryData = attch.BinaryData,
                                    Interface = lang,
                                    Name = attch.Name,
                                    TemplateID = attch.TemplateID,
                                    Url = attch.Url
                                }
                            );
                            break;
                        default:
                            attchs2.Add(attch);
                            break;
                    }
                }
                attchs = attchs2;
            }
            if (illegalAttachments.Count > 0)
            {
                // Skipped file names are joined with ", " into the IllegalAttachments header,
                // whose encoding is set to the windows-1255 code page before the header is added.
                context.Response.HeaderEncoding = Encoding.GetEncoding("windows-1255");
                context.Response.AddHeader("IllegalAttachments", string.Join(", ", illegalAttachments.ToArray()));
            }

            string result = attchs.ToJSONEnumInt();

            context.Write(result);

        }

        /// <summary>
        /// Reads up to size bytes into a new array; ReadBytes returns fewer if the stream ends
        /// early. Disposing the BinaryReader also closes the stream it wraps, so the upload stream
        /// cannot be read again afterwards.
        /// </summary>
        public byte[] GetBinaryData(Stream stream, int size)
        {
            byte[] bt = null;

            using (BinaryReader br = new BinaryReader(stream))
            {
                bt = br.ReadBytes(size);
            }

            return bt;
        }
    }
}
