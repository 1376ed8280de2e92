/*
 * Stores and links template attachments in the database. New files become attachment rows linked
 * to a template, or linked per language to a preview or notification table. Temporary attachments
 * are copied onto a saved template. Preview and notification files are read back and decompressed.
 * A template's active flag and a user's favorite mark can be toggled, and recalculation is queued
 * for every template sharing public fields with a given one. Each method gets its own connection
 * through GetDB. Default print previews are stored under TemplateID 0, and saving one first
 * deletes the existing one for that language and doc type.
 */
namespace SelraNia.Server.Data.Dashboard
{
    using SelraNia.Common;
    using SelraNia.Common.Logging;
    using SelraNia.Common.PushRequest;
    using SelraNia.Common.Types;
    using SelraNia.Common.Utilities.Compressors;
    using SelraNia.Server.Jobs;
    using SelraNia.Server.Logic;
    using SelraNia.Shared.Web.Common.Entities;
    using SelraNia.Shared.Web.Common.Entities.Base;
    using SelraNia.Shared.Web.Common.Entities.Templates;
    using SelraNia.Shared.Web.Common.Entities.TopSql;
    using fastJSON;
    using global::Aspose.Words;
    using global::Aspose.Words.Tables;
    using Newtonsoft.Json;
    using NPoco;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Web;

    public partial class TemplateModal : BaseModal
    {
        /// <summary>
        /// Inserts one attachment row per item and returns the items rebuilt with their new
        /// AttachIDs. A plain type links them to the template. "preview" or "notification" with a
        /// language replaces that language's links in the matching table, then returns every stored
        /// attachment of that kind for the template across all languages. attachments must not be
        /// null: only the log string below checks for null, while the conversion at the
        /// ABAttachment step does not.
        /// </summary>
        public List<TemplateAttachment> AddAttachmentsInner(long delegateID, long templateID, List<TemplateAttachment> attachments, string type = "", string lang = "")
        {
            // Builds a bracketed list for the debug log; comma is empty before the first item, so
            // two items give "[{...},{...}]".
            string attacmentsString = "[";

            string comma = "";
            if (attachments != null && attachments.Count > 0)
            {
                foreach (var item in attachments)
                {
                    attacmentsString += comma + "{ AttachType: " + item.AttachType + ", Name: " + item.Name + ", TemplateID: " + item.TemplateID + " }";
                    comma = ",";
                }
            }
            attacmentsString += "]";

            Log.ServerLog.Debug("Entering AddAttachments Attachments: " + attacmentsString);
            PrincipalItem principal = BusinessLogic.PrincipalInfo.GetPrincipal();
            // For a Link the URL is stored in Name and the caption in DisplayText; other types
            // keep their name and leave DisplayText null. A hash is computed only when
            // HashAttachmentRequired() is true and there is data; Size is 0 when there is no data.
            var fullTemplateAttachments = attachments.ConvertAll(i => new ABAttachment
            {
                Name = i.AttachType == AttachmentTypeEnum.Link ? i.Url : i.Name,
                DisplayText = i.AttachType == AttachmentTypeEnum.Link ? i.Name : null,
                TStamp = 1,
                AttachType = (int)i.AttachType,
                Notes = "",
                AttachedOn = DateTime.Now,
                AttachedBy = principal.PrincipalID,
                AttachedByDelegate = delegateID,
                BinaryData = i.BinaryData,
                Hash = HashAttachmentRequired() && i.BinaryData != null ? DocLogic.GetAttachmentHash(i.BinaryData) : null,
                Size = i.BinaryData != null ? i.BinaryData.Length : 0
            });

            Database db = GetDB();
            // All attachment rows are inserted in one transaction. Each Insert fills the row's
            // AttachID, which the link rows and the returned list below read.
            using (ITransaction scope = db.GetTransaction())
            {
                fullTemplateAttachments.ForEach(i => db.Insert(i));
                scope.Complete();
            }

            var templateAttachments = fullTemplateAttachments.ConvertAll(i => new ABTemplateAttachment
            {
                AttachID = i.AttachID,
                TemplateID = templateID
            });

            // Preview and notification files get no regular template link. With type "preview" or
            // "notification" but an empty lang, they are linked nowhere.
            if (type != "preview" && type != "notification")
            {
                db.InsertBulk(templateAttachments);
            }
            // Reverses the Link mapping above so callers see the URL in Url and the caption in
            // Name, now with the generated IDs.
            attachments = fullTemplateAttachments.ConvertAll(i => new TemplateAttachment
            {
                AttachID = i.AttachID,
                Url = i.AttachType == (int)AttachmentTypeEnum.Link ? i.Name : null,
                Name = i.AttachType == (int)AttachmentTypeEnum.Link ? i.DisplayText : i.Name,
                AttachType = (AttachmentTypeEnum)i.AttachType,
                BinaryData = i.BinaryData,
                TemplateID = templateID
            });

            if (type == "preview" && !string.IsNullOrEmpty(lang))
            {


                var query1 = new { TemplateID = templateID, Interface = lang };

                // Removes this template's links for this language before inserting, so each call
                // replaces that language's set; the old attachment rows themselves stay.
                db.DeleteWhere<ABPreviewAttachment>("TemplateID = @TemplateID AND Interface = @Interface", query1);
                Template template = GetCachedTemplate(delegateID, templateID, false);
                var previewAttachments = attachments.ConvertAll(i => new ABPreviewAttachment
                {
                    AttachID = i.AttachID,
                    DocType = template.DocType,
                    Interface = lang,
                    TemplateID = templateID
                });
                db.InsertBulk(previewAttachments);
                var query = new { TemplateID = templateID };

                // The query filters only by template, so previews of every language come back,
                // limited to AttachType 9; Url is selected as NULL.
                var attachs = db.Fetch<PreviewAttachment>(@"
SELECT A.AttachID, A.Name, A.AttachType, A.BinaryData, PA.TemplateID, NULL AS Url, PA.Interface 
FROM ABAttachments A
INNER JOIN ABPreviewAttachments PA ON PA.AttachID = A.AttachID AND PA.TemplateID = @TemplateID
WHERE A.AttachType = 9", query);
                attachments = attachs.ConvertAll(i => (TemplateAttachment)i);

            }

            // Same steps as the preview branch, using the notification table and AttachType 10.
            if (type == "notification" && !string.IsNullOrEmpty(lang))
            {

                var query1 = new { TemplateID = templateID, Interface = lang };

                db.DeleteWhere<ABNotificationAttachment>("TemplateID = @TemplateID AND Interface = @Interface", query1);
                Template template = GetCachedTemplate(delegateID, templateID, false);
                var notificationAttachments = attachments.ConvertAll(i => new ABNotificationAttachment
                {
                    AttachID = i.AttachID,
                    DocType = template.DocType,
                    Interface = lang,
                    TemplateID = templateID
                });
                db.InsertBulk(notificationAttachments);
                var query = new { TemplateID = templateID };

                var attachs = db.Fetch<NotificationAttachment>(@"
SELECT A.AttachID, A.Name, A.AttachType, A.BinaryData, NA.TemplateID, NULL AS Url, NA.Interface 
FROM ABAttachments A
INNER JOIN ABNotificationAttachments NA ON NA.AttachID = A.AttachID AND NA.TemplateID = @TemplateID
WHERE A.AttachType = 10", query);
                attachments = attachs.ConvertAll(i => (TemplateAttachment)i);

            }

            Log.ServerLog.Debug("Exiting AddAttachments");
            return attachments;
        }

        /// <summary>
        /// Replaces the template's regular links in one batch. The delete and the insert run as a
        /// single Execute. Tabs become commas, so "12\t0\t15" is sent as "12,0,15", and the Item
        /// &gt; 0 filter drops the 0.
        /// </summary>
        public void SaveTemplateAttachments(long templateID, string defaultAttachments)
        {
            var query = new { TemplateID = templateID, DefaultAttachments = defaultAttachments.Replace("\t", ",") };
            var deleteQuery = Sql.Builder
            .Append(@"
			DELETE FROM ABTemplateAttachments WHERE TemplateID = @TemplateID
			INSERT ABTemplateAttachments
			SELECT @TemplateID, Item
			FROM dbo.GetNewLongArrayEx(@DefaultAttachments, ',')
			WHERE Item > 0
			", query);


            Database db = GetDB();
            db.Execute(deleteQuery);
        }

        /// <summary>
        /// A negative templateID returns without touching the database or the timestamp. Otherwise
        /// the type-specific link is removed, then the attachment row, then the regular link, and
        /// finally the template timestamp is bumped. These steps run without a transaction.
        /// </summary>
        public void DeleteAttachment(long delegateID, long templateID, long attachID, AttachmentTypeEnum attachType)
        {
            Log.ServerLog.Debug("Entering DeleteAttachment delegateID: " + delegateID + " templateID: " + templateID + ", attachID: " + attachID + ", attachType: " + attachType);
            if (templateID < 0)
            {
                return;
            }


            Database db = GetDB();
            var query = new { TemplateID = templateID, AttachID = attachID };
            if (attachType == AttachmentTypeEnum.PreviewTemplatePrint)
            {
                var deletePreviewQuery = "DELETE FROM ABPreviewAttachments WHERE TemplateID = @TemplateID AND AttachID = @AttachID";

                db.Execute(deletePreviewQuery, query);
            }
            if (attachType == AttachmentTypeEnum.Notification)
            {
                var deletePreviewQuery = "DELETE FROM ABNotificationAttachments WHERE TemplateID = @TemplateID AND AttachID = @AttachID";

                db.Execute(deletePreviewQuery, query);
            }
            db.Delete(new ABAttachment { AttachID = attachID });
            var deleteQuery = "DELETE FROM ABTemplateAttachments WHERE TemplateID = @TemplateID AND AttachID = @AttachID";

            db.Execute(deleteQuery, query);

            UpdateTimeStamp(delegateID, templateID);

            Log.ServerLog.Debug("Exiting DeleteAttachment");
        }




        /// <summary>
        /// Copies the temporary rows whose IDs appear in the template's attachment list into
        /// ABAttachments, then links each inserted row to the template. The temporary rows are left
        /// in place.
        /// </summary>
        void MoveTempAttachmentToTemplate(FullTemplate template)
        {
            // A null list and an empty list both count as 0 and return early.
            int templateAttachmentsCount = template.TemplateAttachments == null || template.TemplateAttachments.Count == 0 ? 0 : template.TemplateAttachments.Count;

            Log.ServerLog.Debug("Entering MoveTempAttachmentToTemplate templateAttachmentsCount: " + templateAttachmentsCount);
            if (templateAttachmentsCount == 0)
            {
                return;
            }

            // IDs are passed as one comma-joined string, e.g. [5, 8] becomes "5,8".
            var querie = new { Attachments = string.Join(",", template.TemplateAttachments.ConvertAll(i => i.AttachID)) };
            Log.ServerLog.Debug("MoveTempAttachmentToTemplate Attachments: " + querie.Attachments);

            string attachmentsQuery = @"
			SELECT * 
			FROM ABDashboardTempAttachments DTA 
			WHERE DTA.AttachID IN 
			(
				SELECT Item
				FROM dbo.GetNewLongArrayEx(@Attachments, ',')
			)
			";




            Database db = GetDB();
            // Fetch, inserts and link inserts share one transaction; if Complete is not reached,
            // disposing the scope rolls everything back.
            using (ITransaction scope = db.GetTransaction())
            {
                List<ABAttachment> attachments = db.Fetch<ABAttachment>(attachmentsQuery, querie);
                List<long> idList = new List<long>();

                attachments.ForEach(i =>
                {
                    // DocID is cleared and idList takes the AttachID each row holds after its
                    // insert.
                    i.DocID = 0;
                    db.Insert(i);
                    idList.Add(i.AttachID);
                });
                if (idList.Count > 0)
                {
                    List<ABTemplateAttachment> templateAttachments = idList.ConvertAll(id => new ABTemplateAttachment
                    {
                        AttachID = id,
                        TemplateID = template.TemplateID
                    });
                    db.InsertBulk(templateAttachments);
                }

                scope.Complete();
            }
            Log.ServerLog.Debug("Exiting DeleteTempAttachments");
        }

        /// <summary>
        /// Looks in the notification table when type is Notification, and in the preview table for
        /// every other type. The first link matching template, doc type and language selects the
        /// attachment. Returns null when there is no link or no attachment row. DisplayText carries
        /// the requested language, not the stored caption.
        /// </summary>
        public Attachment GetAttachment(long delegateID, long templateID, string Interface, int docType, AttachmentTypeEnum type = AttachmentTypeEnum.PreviewTemplatePrint)
        {
            ABAttachment attach = null;
            Attachment result = null;

            Database db = GetDB();
            var query = new { TemplateID = templateID, DocType = docType, Interface = Interface };
            if (type == AttachmentTypeEnum.Notification)
            {
                string notificationqueryText = @"
			    SELECT
				    * 
			    FROM ABNotificationAttachments NA 
			    WHERE NA.TemplateID = @TemplateID
			    AND NA.DocType = @DocType
			    AND NA.Interface = @Interface
                ";
                ABNotificationAttachment notificationAttachment = db.FirstOrDefault<ABNotificationAttachment>(notificationqueryText, query);
                if (notificationAttachment != null)
                {
                    attach = db.SingleOrDefaultById<ABAttachment>(notificationAttachment.AttachID);
                }
            }
            else
            {
                string queryText = @"
			    SELECT
				    * 
			    FROM ABPreviewAttachments PA 
			    WHERE PA.TemplateID = @TemplateID
			    AND PA.DocType = @DocType
			    AND PA.Interface = @Interface
                ";
                ABPreviewAttachment previewAttachment = db.FirstOrDefault<ABPreviewAttachment>(queryText, query);
                if (previewAttachment != null)
                {
                    attach = db.SingleOrDefaultById<ABAttachment>(previewAttachment.AttachID);
                }
            }
            if (attach != null)
            {
                // Decompress is given a clone of the bytes, and its output replaces BinaryData
                // before the result is built.
                if (ABCompressor.Instance.IsCompressed(attach.BinaryData))
                {
                    attach.BinaryData = ABCompressor.Instance.Decompress((byte[])attach.BinaryData.Clone());
                }
                result = new Attachment
                {
                    AttachID = attach.AttachID,
                    DocID = 0,
                    AttachedBy = attach.AttachedBy.Value,
                    AttachType = (AttachmentTypeEnum)attach.AttachType,
                    BinaryData = attach.BinaryData,
                    Name = attach.Name,
                    DisplayText = query.Interface,
                    Size = attach.Size,
                    TStamp = attach.TStamp
                };
            }
            return result;
        }

        /// <summary>
        /// Default previews use TemplateID 0. GetAttachment with its default type finds one in the
        /// preview table; if found, every preview link for this doc type and language is deleted,
        /// then that one attachment row. delegateID is only forwarded.
        /// </summary>
        public void DeleteDefaultTemplatePrintPreview(long delegateID, string Interface, int docType)
        {
            Database db = GetDB();
            var query = new { TemplateID = 0, DocType = docType, Interface = Interface };
            Attachment attachment = GetAttachment(delegateID, 0, Interface, docType);
            if (attachment != null)
            {
                var deleteQuery = @"
				DELETE ABPreviewAttachments 
				WHERE TemplateID = @TemplateID
				AND DocType = @DocType
				AND Interface = @Interface
";
                db.Execute(deleteQuery, query);
                deleteQuery = "DELETE ABAttachments WHERE AttachID = @AttachID";
                var query2 = new { AttachID = attachment.AttachID };
                db.Execute(deleteQuery, query2);
            }
        }

        /// <summary>
        /// Deletes the existing default for this language and doc type first, so the upload
        /// replaces it. The principal's ID fills both AttachedBy and AttachedByDelegate, and no
        /// hash is computed.
        /// </summary>
        public void SaveDefaultTemplatePrintPreview(HttpPostedFile file, string Interface, int docType)
        {
            PrincipalItem principal = BusinessLogic.PrincipalInfo.GetPrincipal();
            DeleteDefaultTemplatePrintPreview(principal.PrincipalID, Interface, docType);
            byte[] binaryData = GetBinaryData(file);

            Database db = GetDB();

            ABAttachment attachment = new ABAttachment{
                DocID = 0,
                Name = file.FileName,
                AttachType = (int)AttachmentTypeEnum.PreviewTemplatePrint,
                AttachedOn = DateTime.Now,
                AttachedBy = principal.PrincipalID,
                AttachedByDelegate = principal.PrincipalID,
                BinaryData = binaryData,
                Size = binaryData != null ? binaryData.Length : 0
            };

            // The attachment is inserted before the link so its generated AttachID can be used in
            // the preview row.
            db.Insert(attachment);
            ABPreviewAttachment templateAttachment = new ABPreviewAttachment
            {
                TemplateID = 0,
                AttachID = attachment.AttachID,
                Interface = Interface,
                DocType = docType
            };
            db.Insert(templateAttachment);
        }





        /// <summary>
        /// Reads ContentLength bytes from the upload stream.
        /// </summary>
        public byte[] GetBinaryData(HttpPostedFile httpPostedFile)
        {
            return GetBinaryData(httpPostedFile.InputStream, httpPostedFile.ContentLength);
        }

        /// <summary>
        /// ReadBytes returns fewer than size bytes if the stream ends early. Disposing the
        /// BinaryReader also closes the given stream.
        /// </summary>
        public byte[] GetBinaryData(Stream stream, int size)
        {
            byte[] binaryData = null;

            using (BinaryReader br = new BinaryReader(stream))
            {
                binaryData = br.ReadBytes(size);
            }
            return binaryData;
        }

        /// <summary>
        /// Only runs when CanEdit allows it, else returns false. Disabled is set to the opposite of
        /// isTrue and TStamp is incremented. Deactivating removes every user's favorite for the
        /// template. The delegate's template cache is cleared after any change.
        /// </summary>
        public Boolean SetActive(long delegateID, long templateID, bool isTrue)
        {
            Log.ServerLog.Debug("Entering SetActive delegateID: " + delegateID + ", templateID: " + templateID + ", isTrue" + isTrue);
            bool result = false;
            if (CanEdit(delegateID, templateID))
            {
                Database db = GetDB();
                ABTemplate template = db.SingleOrDefaultById<ABTemplate>(templateID);
                // The snapshot is taken before the edits so UpdatedColumns lists only Disabled and
                // TStamp for the update.
                var snapshot = db.StartSnapshot(template);
                template.Disabled = !isTrue;
                template.TStamp++;
                db.Update(template, snapshot.UpdatedColumns());

                if (!isTrue)
                {
                    Log.ServerLog.Debug("SetActive Delete All favorites");
                    db.DeleteMany<ABTemplateFavorite>().Where(i => i.TemplateID == templateID).Execute();
                }

                RemoveFromTemplateCache(delegateID);
                result = true;
            }
            Log.ServerLog.Debug("Exiting SetActive");
            return result;
        }

        /// <summary>
        /// Adds the favorite only if the pair does not exist yet, and deletes it otherwise. It
        /// returns true in every case.
        /// </summary>
        public Boolean SetIsFavorite(long delegateID, long templateID, bool isTrue)
        {
            Log.ServerLog.Debug("Entering SetIsFavorite delegateID: " + delegateID + ", templateID: " + templateID + ", isTrue" + isTrue);
            Database db = GetDB();

            ABTemplateFavorite templateFavorite = new ABTemplateFavorite { TemplateID = templateID, PrincipalID = delegateID };

            if (isTrue)
            {
                if (!db.Exists<ABTemplateFavorite>(templateFavorite))
                {
                    db.Insert(templateFavorite);
                }
            }
            else
            {
                db.Delete(templateFavorite);
            }

            Log.ServerLog.Debug("Exiting SetIsFavorite");
            return true;
        }
        public void AddToPollingQueueForTemplatesWithTheSameFields(FullTemplate template, List<PrincipalItem> users)
        {

            // Only non-private fields count; a template without any queues nothing.
            List<long> templateFieldIDList = template.Fields.FindAll(i => (i.IsPrivate == false)).ConvertAll(i => i.FieldID);
            if (templateFieldIDList.Count > 0)
            {
                // Principal 1 holding Access marks the given template as public.
                bool isPublic = template.TemplateRights.Exists(i => i.TemplateID == template.TemplateID && i.PrincipalID == 1 && i.AccessRight == (int)TemplateRightTypeEnum.Access);

                string fieldsIncludedList = string.Join(",", templateFieldIDList);

                // The IN list is built from the numeric field IDs joined by commas.
                string query = @"
	SELECT
		DISTINCT
		TR.TemplateID
		,TR.PrincipalID
		,TR.AccessRight
		,CASE 
			WHEN U.ClientType = 1 THEN CAST(0 AS BIT)
			WHEN U.ClientType = 2 THEN CAST(1 AS BIT)
		END AS IsWeb
	FROM ABTemplateFields TF
	INNER JOIN ABTemplateRights TR ON TR.TemplateID = TF.TemplateID
	INNER JOIN ABUsers U ON U.PrincipalID = TR.PrincipalID
	WHERE TF.FieldID IN(" + fieldsIncludedList + @")
	ORDER BY TR.TemplateID, TR.PrincipalID
	
";



                Database db = GetDB();
                List<TemplateRightIsWeb> templateRightsData = db.Fetch<TemplateRightIsWeb>(query);


                Dictionary<long, long> templateDicForPublic = new Dictionary<long, long>();
                Dictionary<long, List<long>> templateUsersDic = new Dictionary<long, List<long>>();

                List<long> usersIDs = new List<long>();
                // When the given template is not public but some template sharing a field grants
                // principal 1 Access, the passed users are replaced by all regular users. Those
                // IDs are then expanded for such templates.
                if (!isPublic && templateRightsData.Exists(i => (i.PrincipalID == 1 && i.AccessRight == (int)TemplateRightTypeEnum.Access)))
                {
                    users = GetAllRegularUsers(db);
                }
                usersIDs = users.ConvertAll(i => i.PrincipalID);


                // Rows arrive ordered by template and principal. Once a template meets a
                // principal-1 Access row, all usersIDs are added and its later rows are skipped.
                // Example: template 7 with rows for principal 1 (Access) and principal 4 gets
                // every user ID, and the row for 4 adds nothing.
                templateRightsData.ForEach(i =>
                {
                    if (!templateUsersDic.ContainsKey(i.TemplateID))
                    {
                        templateUsersDic.Add(i.TemplateID, new List<long>());
                    }
                    if (!templateDicForPublic.ContainsKey(i.TemplateID))
                    {
                        if (i.PrincipalID == 1 && i.AccessRight == (int)TemplateRightTypeEnum.Access)
                        {
                            templateDicForPublic[i.TemplateID] = i.TemplateID;
                            templateUsersDic[i.TemplateID].AddRange(usersIDs);
                        }
                        else
                        {
                            templateUsersDic[i.TemplateID].Add(i.PrincipalID);
                        }

                    }
                });


                // Each template with at least one user ID gets one polling-queue entry with
                // RecalcTemplate status and Immediately priority, its user IDs comma-joined. The
                // call is started with ExecuteAsync and not awaited.
                templateUsersDic.Keys.ToList().ForEach(i =>
                {
                    if (templateUsersDic[i].Count > 0)
                    {
                        string usersIDsForTemplate = string.Join(",", templateUsersDic[i]);
                        Sql queryUsers = StoredProcedures.SelraNia.DASHAddToPollingQueue(i, (int)ABPollingQueueStatus.RecalcTemplate, (int)ABPollingPriority.Immediately, usersIDsForTemplate);

                        db = GetDB();
                        db.ExecuteAsync(queryUsers);
                    }

                });
            }
        }


    }
}
