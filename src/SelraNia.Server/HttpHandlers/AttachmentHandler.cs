/*
 * Serves a document attachment as a file download. Requests with a non-empty AUTH_USER go through
 * BaseHandler, which sets up the session and then calls HandleRequest. Other requests with numeric
 * documentID and attachmentID are redirected to the dashboard DataHandler when a principal is
 * signed in, or to Default.aspx when none is. HandleRequest checks document visibility, then a
 * per-attachment right through CheckIsAttachmentPermissionByType, and then loads, decompresses and
 * streams the bytes.
 */
using System;
using System.IO;
using System.Web;
using SelraNia.Common;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities.Compressors;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;

namespace SelraNia.Server.HttpHandlers
{
    internal class AttachmentHandler : BaseHandler
    {
        public override void ProcessRequest(HttpContext context)
        {
            // A non-empty AUTH_USER takes the session-based path; an empty one leads to the
            // principal lookup below.
            string value = context.Request.ServerVariables["AUTH_USER"];
            if (!string.IsNullOrEmpty(value))
            {
                base.ProcessRequest(context);
                return;
            }

            if (long.TryParse(context.Request["documentID"], out long result) && long.TryParse(context.Request["attachmentID"], out long result2))
            {
                PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
                // A PrincipalID of 0 or less counts as no signed-in user.
                if (principal.PrincipalID > 0L)
                {
                    // Passes the same IDs on as DocID and AttachID, with DelegateID fixed at -1.
                    context.Response.Redirect($"DataHandler/DataHandler.ashx?Key=GetAttachment&DelegateID=-1&DocID={result}&AttachID={result2}");
                }
                else
                {
                    context.Response.Redirect("Default.aspx");
                }
            }
            else
            {
                throw new Exception($"One or more wrong parameters were provided: {context.Request.QueryString}");
            }
        }

        /// <summary>
        /// Returns true on every path, errors included, because the catch block has already logged
        /// and answered the request, so BaseHandler's failure warning never fires for this handler.
        /// </summary>
        protected override bool HandleRequest(HttpContext context, CommonSessionInfo session)
        {
            try
            {
                bool result = false;
                if (long.TryParse(context.Request["documentID"], out long result2) && long.TryParse(context.Request["attachmentID"], out long result3))
                {
                    Doc doc = DocCache.GetDoc(result2);
                    if (doc != null)
                    {
                        if (doc.CanViewDoc)
                        {
                            CDocDataSet data = DataUtil.ConvertToClientDocDataSet(doc);
                            string name = null;
                            byte[] array = null;
                            // Takes the first row that has the requested ID and AttachType 1 or 4.
                            // If no row matches, array stays null and the not-found error below is
                            // thrown.
                            foreach (CDocDataSet.AttachmentsRow attachmentsRow in data.Attachments)
                            {
                                if (attachmentsRow.AttachID != result3)
                                {
                                    continue;
                                }

                                if (attachmentsRow.AttachType != 1 && attachmentsRow.AttachType != 4)
                                {
                                    continue;
                                }

                                bool flag = false;
                                // The document's creator always passes. Anyone else needs Modify,
                                // SetSecurity or SetTasks on the document, and each of these is
                                // also subject to the attachment's own permission list.
                                if (data.PrimaryDoc.CreatedBy == session.AccountID || CheckIsAttachmentPermissionByType(session.AccountID, data, attachmentsRow, DocRightsEnum.Modify) || CheckIsAttachmentPermissionByType(session.AccountID, data, attachmentsRow, DocRightsEnum.SetSecurity) || CheckIsAttachmentPermissionByType(session.AccountID, data, attachmentsRow, DocRightsEnum.SetTasks))
                                {
                                    flag = true;
                                }

                                if (!flag)
                                {
                                    // Thrown inside the loop and caught below, so the client gets
                                    // the message and an Error header instead of a file.
                                    throw new Exception($"User {session.AccountID} has no rights to view attachment {result3}.");
                                }

                                array = GlobalSettings.Logic.DocLogic.GetAttachmentData(attachmentsRow.AttachID);
                                if (ABCompressor.Instance.IsCompressed(array))
                                {
                                    // Decompression works on a copy of the fetched bytes.
                                    array = ABCompressor.Instance.Decompress((byte[])array.Clone());
                                }

                                name = attachmentsRow.Name;
                                break;
                            }

                            if (array != null && array.Length != 0)
                            {
                                // Caps the name at 100 characters and keeps the extension: a
                                // 120-character name ending in .pdf becomes its first 96
                                // characters plus .pdf.
                                if (name.Length > 100)
                                {
                                    string extension = Path.GetExtension(name);
                                    name = name.Substring(0, 100 - extension.Length) + extension;
                                }

                                // Spaces become underscores only for user agents that contain
                                // MSIE.
                                if (context.Request.UserAgent != null && context.Request.UserAgent.Contains("MSIE"))
                                {
                                    name = name.Replace(" ", "_");
                                }

                                // Uri.EscapeDataString percent-encodes every character outside the
                                // unreserved set, so spaces and non-ASCII letters appear as %XX
                                // sequences in the header.
                                context.Response.AddHeader("content-disposition", "attachment; filename=" + Uri.EscapeDataString(name));
                                context.Response.AddHeader("Content-Length", array.Length.ToString());
                                context.Response.ContentType = "application/octet-stream";
                                context.Response.BinaryWrite(array);
                                result = true;
                            }
                            else
                            {
                                throw new Exception($"Attachment {result3} doesn't exists or has a zero length.");
                            }
                        }
                        else
                        {
                            throw new Exception($"User {session.AccountID} has no rights to view document {result2}.");
                        }
                    }
                    else
                    {
                        throw new Exception($"Document {result2} doesn't exists.");
                    }
                }
                else
                {
                    throw new Exception($"One or more wrong parameters were provided: {context.Request.QueryString}");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Every failure above is logged with the URL and echoed to the client, both as an
                // Error header and as the response body.
                Log.ServerLog.Error("Error in load attachment: " + context.Request.Url, ex);
                context.Response.AddHeader("Error", ex.Message);
                context.Response.Write(ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Returns true when userID holds permissionType on the document and the attachment either
        /// has no entries for that type or lists userID among them. Only rows whose PrincipalID
        /// equals userID count. Example: user 7 has a Modify right, and attachment 12 has Modify
        /// entries only for principals 3 and 5, so flag2 is true, flag3 is false, and the result is
        /// false.
        /// </summary>
        private bool CheckIsAttachmentPermissionByType(long userID, CDocDataSet data, CDocDataSet.AttachmentsRow attachmentRow, DocRightsEnum permissionType)
        {
            CDocDataSet.RightsRow[] rowsByRight = data.Rights.GetRowsByRight(permissionType);
            bool flag = false;
            bool flag2 = false;
            bool flag3 = false;
            CDocDataSet.RightsRow[] array = rowsByRight;
            foreach (CDocDataSet.RightsRow rightsRow in array)
            {
                if (rightsRow.PrincipalID != userID)
                {
                    continue;
                }

                // The attachment list is scanned once, for the first matching right; the break
                // then ends the outer loop.
                flag = true;
                foreach (CDocDataSet.AttachmentPermissionsRow attachmentPermissionsRow in data.AttachmentPermissions)
                {
                    if (attachmentPermissionsRow.AttachID == attachmentRow.AttachID && attachmentPermissionsRow.PermissionType == (int)permissionType)
                    {
                        // Any entry for this attachment and permission type means the permission
                        // is limited to the principals listed.
                        flag2 = true;
                        if (attachmentPermissionsRow.PrincipalID == userID)
                        {
                            flag3 = true;
                        }
                    }
                }

                break;
            }

            if (flag && (!flag2 || (flag2 && flag3)))
            {
                return true;
            }

            return false;
        }
    }
}
