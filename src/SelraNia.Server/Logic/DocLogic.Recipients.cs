using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;

using SelraNia.Common;
using SelraNia.Common.API;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Resources.Enums;

using Aspose.Words;

using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using StatusEnum = SelraNia.Common.Types.StatusEnum;
using SendEmailOptions = SelraNia.Shared.Web.Common.Entities.TopSql.SendEmailOptions;




namespace SelraNia.Server.Logic
{
	public partial class DocLogic : StandAloneLogic, IDocLogic
	{
		/// <summary>
		/// Renders the template's first Word template attachment with the description HTML appended
		/// at its end, and stores it as a PDF attachment on DocID. Nothing happens for unknown
		/// templates, full-life-cycle templates, non-correspondence templates or templates without
		/// attachments.
		/// </summary>
		public void CopyDescriptionToAttachment(long templateID, long DocID, string descriptionHTML, List<string> docAttachments)
		{
			SelraNia.Common.Entities.Template template = SelraNia.Common.Entities.TemplateCache.GetTemplate(templateID);

			if (template == null) return;
			if (template.FullLifeCycle) return;
			if (!template.IsCorrespondence) return;
			if (template.Attachments == null || template.Attachments.Count <= 0) return;

			foreach (Attachment attachment in template.Attachments)
			{
				if (attachment.AttachType == AttachmentTypeEnum.MSWordTemplateOpenXML || attachment.AttachType == AttachmentTypeEnum.MSWordTemplateBinaryOLE)
				{
					// Replacing ".dotx" before ".dot" matters: "Letter.dotx" becomes "Letter.pdf",
					// whereas the other order would give "Letter.pdfx".
					string s = attachment.Name.Replace(".dotx", ".pdf").Replace(".dot", ".pdf");
					if (docAttachments.Contains(s))
					{
						// This break and the one after saving both leave the whole loop, so only
						// the first Word template is ever considered. If its PDF is already
						// attached, nothing is added.
						break;
					}

					byte[] data = GetAttachmentData(attachment.EntityID);

					using (MemoryStream ms = new MemoryStream(data))
					{
						Document wordDoc = new Document(ms);
						DocumentBuilder builder = new DocumentBuilder(wordDoc);

						// Move to the last paragraph in the document.
						builder.MoveTo(wordDoc.LastSection.Body.LastParagraph);

						if (descriptionHTML != null)
						{
							// insert the description
							// Fixes empty line that the browser adds before the content of each <p> 
							// Change <p*> to <div*> and </p*> to </div> so that the overall HTML will start with a div element and not an extra empty paragraph.
							// This fixes an issue with Aspose where any opening <p> element would cause an empty paragraph in the Word document.
							descriptionHTML = descriptionHTML.Replace("<p", "<div").Replace("</p>", "</div>");

							// Fixes missing text that happens when both p attributes dir="rtl" and style="text-align: left;" exist

							List<string> descriptionHtmlArr = descriptionHTML.Split(new string[] { "<div" }, StringSplitOptions.None).ToList();
							// Splitting on "<div" leaves each piece holding one opening tag's
							// attributes and text. A piece like ' dir="rtl" style="text-align:
							// left;">abc</div>' loses its dir attribute while its neighbours stay
							// untouched.
							for (int i = 0; i < descriptionHtmlArr.Count; i++)
							{
								if (descriptionHtmlArr[i].Contains("dir=\"rtl\"") && descriptionHtmlArr[i].Contains("style=\"text-align: left;"))
								{
									// Remove the dir="rtl" attribute
									descriptionHtmlArr[i] = descriptionHtmlArr[i].Replace("dir=\"rtl\"", "");
								}

								if (descriptionHtmlArr[i].Contains("dir=\"ltr\"") && descriptionHtmlArr[i].Contains("style=\"text-align: right;"))
								{
									// Remove the dir="ltr" attribute
									descriptionHtmlArr[i] = descriptionHtmlArr[i].Replace("dir=\"ltr\"", "");
								}
							}

							// Joining with the same separator rebuilds the HTML, differing only by
							// the removed dir attributes. The piece before the first div is kept
							// as is.
							descriptionHTML = string.Join("<div", descriptionHtmlArr);
						}

						// Inserted at the builder position, which is after the template's last
						// paragraph.
						if (descriptionHTML != null)
							builder.InsertHtml(descriptionHTML);

						using (MemoryStream mspdf = new MemoryStream())
						{
							wordDoc.Save(mspdf, Aspose.Words.SaveFormat.Pdf);
							byte[] pdfdata = mspdf.ToArray();
							GlobalSettings.Logic.DocLogic.AddAttachment(DocID, attachment.Name.Replace("dotx", "pdf").Replace(".dot", ".pdf"), AttachmentTypeEnum.Regular, attachment.Notes, pdfdata, attachment.DisplayText, true, "");
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Emails a comment notice for archived items to principals whose right and notification
		/// options ask for it. All activities are reported under activities[0].DocID: its rights
		/// pick the recipients and its ID goes into the link.
		/// </summary>
		private void notifyArchiveditems(List<Activity> activities, bool isDocument)
		{
			bool sendNotification = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("NotifyCommentArchive", false);

			// The empty-list check also protects the activities[0] reads below.
			if (!sendNotification || activities.Count <= 0)
				return;


			CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
			AccessRightsDataSet accessRightsDS = DocCommands.GetPrincipalsItemInArchive(activities[0].DocID);
			string EmailsTo = string.Empty;
			StringBuilder description = new StringBuilder();

			if (accessRightsDS != null)
			{
				for (int i = 0; i < accessRightsDS.Rights.Rows.Count; i++)
				{
					System.Data.DataRow filter = accessRightsDS.Rights.Rows[i];
					AccessRightsDataSet.RightsRow accessRightsRow = accessRightsDS.Rights.FindByEntityID((long)filter[accessRightsDS.Rights.EntityIDColumn]);

					var principal = PrincipalCache.GetPrincipal(accessRightsRow.EntityID);
					// isDocument selects which of the principal's two option sets is checked.
					var notifyOptions = isDocument ? principal.DocumentsEmailNotificationOptions : principal.EmailNotificationOptions;

					// && binds tighter than ||, so each right is paired only with its own flag.
					// Owners need the owned-document flag, recipients the document flag, and
					// viewers the read-only flag.
					if (accessRightsRow.AccessRight == (int)DocRightsEnum.DocOwner &&
						(notifyOptions & EmailNotificationOptionsEnum.NotifyOnCommentInOwnedDocumentInArchive) == EmailNotificationOptionsEnum.NotifyOnCommentInOwnedDocumentInArchive ||
						accessRightsRow.AccessRight == (int)DocRightsEnum.Recipient &&
						(notifyOptions & EmailNotificationOptionsEnum.NotifyOnCommentInDocumentInArchive) == EmailNotificationOptionsEnum.NotifyOnCommentInDocumentInArchive ||
						accessRightsRow.AccessRight == (int)DocRightsEnum.Viewer &&
						(notifyOptions & EmailNotificationOptionsEnum.NotifyOnCommentInDocumentReadOnlyInArchive) == EmailNotificationOptionsEnum.NotifyOnCommentInDocumentReadOnlyInArchive)
					{
						// Builds a comma-separated list with no leading comma.
						EmailsTo += string.IsNullOrEmpty(EmailsTo) ? "" : ",";
						EmailsTo += PrincipalCache.GetPrincipal(accessRightsRow.EntityID).PrettyEmailAddress;
					}
				}
			}
			// No one opted in, so no alert is sent.
			if (string.IsNullOrEmpty(EmailsTo))
				return;


			// The body is right-to-left only when the UI culture is exactly "he-IL".
			description.AppendFormat("<!DOCTYPE html><meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\" /><html xmlns=\"http://www.w3.org/1999/xhtml\">\r\n\t\t\t\t\t\t\t<head><title></title></head><body dir='{0}'>",
										(Thread.CurrentThread.CurrentUICulture.Name == "he-IL") ? "rtl" : "ltr");

			foreach (Activity activity in activities)
			{
				description.AppendFormat(SelraNia.Shared.Resources.ServerStrings.commentInArchiveItemDescription, PrincipalCache.GetPrincipal(sessionInfo.AccountID).PrincipalName, activity.DocID, activity.Description);
				description.AppendLine();
			}

			description.AppendFormat(SelraNia.Shared.Resources.ServerStrings.RegularMailHeader,
									string.Format("selrania://{0}/{1}", -1, activities[0].DocID));
			description.Append("<br></body></html>");

			AlertDetails alert = new AlertDetails();
			alert.From = alert.ReplyTo = GlobalSettings.Logic.SettingsLogic.Read<string>(SettingsKey.AlertFrom);
			alert.To = EmailsTo;
			alert.CC = string.Empty;
			alert.Subject = SelraNia.Shared.Resources.ServerStrings.commentInArchiveItem;
			alert.Body = description.ToString();


			// The alert is sent inside its own transaction. A LogicException is rethrown
			// untouched; any other exception goes through HandleExceptionWithinContext first. The
			// connection is closed either way.
			using (ConnectionContext db = ConnectionContext.Current)
			{
				try
				{
					db.Open();
					db.BeginTransaction("SendItemByEmail");

					bool ret = GlobalSettings.Logic.AdminLogic.SendSystemAlert(alert);

					db.Commit();
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception exc)
				{
					this.HandleExceptionWithinContext(db, exc);
					throw;
				}
				finally
				{
					db.Close();
				}
			}
		}

		/// <summary>
		/// update parents information
		/// </summary>
		/// <param name="cdoc"></param>
		/// <param name="doc"></param>
		/// <param name="rowState"></param>
		private void UpdateDocs_ProcessParentDocs(CDocDataSet cdoc, Doc doc, DataRowState rowState)
		{
			// we want to add relations with parents when it has ID and we want to keep reference for these parent in order to add link
			// for parent that does not have ID and we create new reference
			// when the search for parent refrences is complete - we will remove it from the table so we wont save it
			// In this function we will connect between the dataset and our "Doc" item.

			// after all the preparations at the client - documents dataset is ready for saving all documents
			// and we need to create the relevance in all the documents so we shall treat it on this function
			// this function go through the parent table inside the documents dataset and take care of it
			cdoc.EnforceConstraints = false;

			// Rows are collected rather than deleted inside the loop, because removing rows from
			// DocParents while it is being enumerated would throw.
			List<DataRow> deletedRows = new List<DataRow>(cdoc.DocParents.Rows.Count);
			List<string> references = new List<string>();

			// refactor method:
			this.UpdateDocs_ProcessParentDocRows(cdoc, doc, ref deletedRows, ref references, rowState);

			// remove all deleted rows immediately:
			foreach (DataRow row in deletedRows)
			{
				// Delete followed by AcceptChanges detaches each row, so it is no longer in the
				// dataset to be saved.
				row.Delete();
				row.AcceptChanges();
			}

			// update all parent references:
			if (references.Count > 0)
			{
				// Parents that had no ID yet are looked up by reference in one call. Each doc
				// found gets this doc added as its child.
				EntityIDDataSet docIDs = this.DocIDsByReferences(references.ToArray());

				for (int docIDIndex = 0; docIDIndex < docIDs.IDS.Count; docIDIndex++)
					this.AddToParent(docIDs.IDS[docIDIndex].EntityID, doc.EntityID, true, false);
			}
		}

		/// <summary>
		/// process all parent rows
		/// </summary>
		/// <param name="cdoc"></param>
		/// <param name="doc"></param>
		/// <param name="deletedRows"></param>
		/// <param name="references"></param>
		/// <param name="rowState"></param>
		private void UpdateDocs_ProcessParentDocRows(CDocDataSet cdoc, Doc doc, ref List<DataRow> deletedRows, ref List<string> references, DataRowState rowState)
		{
			// Only rows in the given state are handled; the caller picks the state, so adds,
			// deletes and moves run in separate passes. An added row with ParentID 0 does nothing.
			foreach (CDocDataSet.DocParentsRow rowParent in cdoc.DocParents.Rows)
			{
				// ignore rows that might cause a problem
				if (rowParent.RowState != rowState)
					continue;

				// go through all rows and treat each row depends on its state
				switch (rowParent.RowState)
				{
					// A negative ParentID means the parent is not saved yet and is known only by
					// its Reference. Empty or repeated references are skipped.
					case DataRowState.Added:
						// add reference to parent
						if (rowParent.ParentID < 0)
						{
							// parent does not have ID and we should create a parent reference
							// only if reference is empty - therefore it is a pure new
							if (string.IsNullOrEmpty(rowParent.Reference) || references.Contains(rowParent.Reference))
								continue;

							references.Add(rowParent.Reference);
						}
						else if (rowParent.ParentID > 0)
						{
							// parent has ID - create the relavance with parent
							AddToParent(rowParent.ParentID, doc.EntityID, true, false);
						}
						break;

					// The current values of a deleted row cannot be read, so the row is first
					// restored with RejectChanges to reach ParentID. A restored row that turns out
					// to be Added is left alone.
					case DataRowState.Deleted:
						// delete the relevance with parent
						rowParent.RejectChanges();

						// in case that we deleted job that has parent (by the time creation) - they will do nothing
						// beacaue the add function that we just call treat it as internal data setter
						if (rowParent.RowState == DataRowState.Added)
							continue;

						// ok - real deletion
						this.RemoveFromParent(rowParent.ParentID, doc.EntityID);
						// Select counts current rows, which now include this restored row. A count
						// above one means another row for the same parent remains, so this one is
						// queued for removal after the loop; otherwise the restored row stays.
						if (cdoc.DocParents.Select(string.Format("{0} = {1}", cdoc.DocParents.ParentIDColumn.ColumnName, rowParent.ParentID)).Length > 1)
							// Remove this row too.
							deletedRows.Add(rowParent);
						break;
					// Only a row whose ParentID differs from its Original version is moved; other
					// modifications are ignored.
					case DataRowState.Modified:
						// move from one parent to another
						long oldParentID = (long)rowParent["ParentID", DataRowVersion.Original];
						if (oldParentID != rowParent.ParentID)
							// move from one parent to another
							this.ChangeParent(oldParentID, rowParent.ParentID, doc.EntityID);
						break;
				}
			}
		}

		/// <summary>
		/// update the child docs
		/// </summary>
		/// <param name="cdoc"></param>
		/// <param name="doc"></param>
		/// <param name="rowState"></param>
		private void UpdateDocs_ProcessChildDocs(CDocDataSet cdoc, Doc doc, DataRowState rowState)
		{
			// we want to add relations with parents when it has ID and we want to keep reference for these parent in order to add link
			// for parent that does not have ID and we create new reference
			// when the search for parent refrences is complete - we will remove it from the table so we wont save it

			List<string> references = new List<string>();

			// diff refactoring:
			this.UpdateDocs_ProcessChildDocRows(cdoc, doc, ref references, rowState);

			// update all child references:
			if (references.Count > 0)
			{
				// Children known only by reference are resolved in one call. They are attached
				// with this doc as the first argument, the reverse of the parent pass.
				EntityIDDataSet docIDs = this.DocIDsByReferences(references.ToArray());

				for (int docIDIndex = 0; docIDIndex < docIDs.IDS.Count; docIDIndex++)
					this.AddToParent(doc.EntityID, docIDs.IDS[docIDIndex].EntityID, true, false);
			}
		}

		/// <summary>
		/// Update child rows
		/// Refactor of self
		/// </summary>
		/// <param name="cdoc"></param>
		/// <param name="doc"></param>
		/// <param name="references"></param>
		/// <param name="rowState"></param>
		private void UpdateDocs_ProcessChildDocRows(CDocDataSet cdoc, Doc doc, ref List<string> references, DataRowState rowState)
		{
			// get all the child tasks inside the bundle
			bool first = true;

			// The first Docs row is skipped; only the rows after it are treated as children of
			// doc.
			foreach (CDocDataSet.DocsRow rowDoc in cdoc.Docs.Rows)
			{
				if (first)
				{
					// skip first item:
					first = false;
					continue;
				}

				// ignore rows that might cause a problem
				if (rowDoc.RowState != rowState)
					continue;

				// Deleted is tested first because reading IsPrimary on a deleted row throws, and
				// || stops before that read. Primary rows in other states are ignored.
				if ((rowDoc.RowState == DataRowState.Deleted) || (!rowDoc.IsPrimary))
				{
					long childDocID;

					// go through all rows and treat each row depends on its state
					switch (rowDoc.RowState)
					{
						// Same reference rule as for parents: a negative DocID needs a non-empty
						// Reference not yet seen.
						case DataRowState.Added:
							// add reference to parent
							if (rowDoc.DocID < 0)
							{
								// parent does not have ID and we should create a parent reference
								// only if reference is empty - therefore it is a pure new
								if (string.IsNullOrEmpty(rowDoc.Reference) || references.Contains(rowDoc.Reference))
									continue;

								references.Add(rowDoc.Reference);
							}
							else if (rowDoc.DocID > 0)
							{
								// parent has ID - create the relavance with parent
								bool isPreAssociated = !rowDoc.IsDraftStatus;
								// isPreAssociated is true for any child that is not in draft
								// status.
								AddToParent(doc.EntityID, rowDoc.DocID, true, false, true, isPreAssociated, true);
							}
							break;

						// The current values of a deleted row cannot be read, so the child ID
						// comes from column 0 of its Original version.
						case DataRowState.Deleted:
							// delete the relevance with parent
							childDocID = (long)rowDoc[0, DataRowVersion.Original];
							this.RemoveFromParent(doc.EntityID, childDocID);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Compares the stored doc's recipients and viewers with the rights in the dataset. Anyone
		/// no longer present, except the sender, gets a DocumentDelete distribution, and removed
		/// recipients may also be emailed.
		/// </summary>
		private void CheckDeletedUsers(Doc doc, CDocDataSet cDocDataSet)
		{
			// get the values in the task
			long[] allRecipients = doc.Recipients;
			long[] allPrivileged = doc.Viewers;
			long[] allValues = new long[allRecipients.Length + allPrivileged.Length];
			allRecipients.CopyTo(allValues, 0);
			allPrivileged.CopyTo(allValues, allRecipients.Length);

			// get the values in the original doccustom field (if any)
			long[] allRecipientsUpdated = GetPrivilegedUsers(cDocDataSet, DocRightsEnum.Recipient);
			long[] allPrivilegedUpdated = GetPrivilegedUsers(cDocDataSet, DocRightsEnum.Viewer);
			long[] allValuesUpdated = new long[allRecipientsUpdated.Length + allPrivilegedUpdated.Length];
			allRecipientsUpdated.CopyTo(allValuesUpdated, 0);
			allPrivilegedUpdated.CopyTo(allValuesUpdated, allRecipientsUpdated.Length);

			// check in the client if there is not a good value
			List<long> DeleteRecipientsWithAccessRights = new List<long>();
			DistributionCollection distToDeleteUser = ConnectionContext.GetDistributionCollection();

			bool sendNotification = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("NotifyDeletedUser", false);

			// A user moved from recipients to viewers is still found in the combined updated list,
			// so gets no delete event. An ID listed twice in the stored arrays is processed twice.
			for (int i = 0; i < allValues.Length; i++)
			{
				bool isUpdated = false;
				for (int j = 0; j < allValuesUpdated.Length; j++)
				{
					if (allValues[i] != allValuesUpdated[j])
						continue;

					isUpdated = true;
					break;
				}
				if (!isUpdated)
				{
					long id = (allValues[i]);
					// The sender never receives a delete event here, even when removed.
					if (id == doc.From)
						continue;
					distToDeleteUser.Add(doc.EntityID, allValues[i], DistributionEventTypeEnum.DocumentDelete, doc.Status, null);

					// Only users dropped from the recipient list are emailed; dropped viewers get
					// only the distribution event.
					if (allRecipients.Contains(id) && false == allRecipientsUpdated.Contains(id))
						DeleteRecipientsWithAccessRights.Add(id);
				}
			}

			// Mail goes out only when the NotifyDeletedUser setting is on and the doc is neither
			// Removed nor Draft.
			if (sendNotification && doc.Status != StatusEnum.Removed && doc.Status != StatusEnum.Draft && DeleteRecipientsWithAccessRights != null && DeleteRecipientsWithAccessRights.Count > 0)
			{
				// create a list to send
				string EmailsTo = string.Empty;
				foreach (long item in DeleteRecipientsWithAccessRights)
				{
					EmailsTo += string.IsNullOrEmpty(EmailsTo) ? "" : ",";
					EmailsTo += PrincipalCache.GetPrincipal(item).PrettyEmailAddress;
				}

				this.SendItemByEmail(cDocDataSet, SendEmailOptions.RemoteUser, EmailsTo);
			}
		}

		public CDocDataSet[] PublishDocs(long accountID, CDocDataSet[] docs)
		{
			return this.PublishDocs(accountID, docs, true);
		}

		/// <summary>
		/// Replaces the stored doc's To recipients with only its sender. This runs before
		/// publishing a doc that will be split.
		/// </summary>
		private void changeRecipientsToFromUser(CDocDataSet cdoc)
		{
			Doc doc = DocCache.GetDocs(new long[] { cdoc.PrimaryDoc.DocID })[0];
			TaskDetails taskDetails = new TaskDetails();
			taskDetails.SetIfDirty(TaskDetailsValidFields.ToRecipients, doc.Recipients, new long[] { doc.From });
			// A draft job with an Announcement or quick-doc parent is passed on as a quick
			// meeting.
			bool isQuickMeeting = doc.DocType == DocTypeEnum.Job && doc.IsDraft && doc.ParentDocs.Exists(x => x.DocType == DocTypeEnum.Announcement || x.IsQuickDoc());

			TaskLogic taskLogic = (TaskLogic)GlobalSettings.Logic.TaskLogic;
			taskLogic.SetTaskDetails(doc.EntityID, taskDetails, this.GetCustomFieldsDetailsAfterValidations(cdoc, null), isQuickMeeting, true);
		}

		private void splitTaskToRecipients(long delegateId, long parentId, CDocDataSet cdoc)
		{
			splitTaskToRecipients(delegateId, parentId, cdoc, "to");
		}

		/// <summary>
		/// Creates one new task per recipient group, each a copy of cdoc parented to parentId. Any
		/// non-Logic exception is logged and rethrown as a ProblemWithSplitToRecipients
		/// LogicException.
		/// </summary>
		private void splitTaskToRecipients(long delegateId, long parentId, CDocDataSet cdoc, string splitBookmark, bool isNew = true)
		{
			if (cdoc == null)
				return;

			try
			{
				TaskLogic taskLogic = (TaskLogic)GlobalSettings.Logic.TaskLogic;
				bool byUser;
				Dictionary<long, List<string>> orgRecipients = new Dictionary<long, List<string>>();  // orgID,recipienst array
				List<long> orgs = new List<long>();
				Dictionary<long, long> orgRecipientsParentsMap = null;// OrgId,ParentOrgId - in case that we need to search the first parent id that has values 

				long fieldID;
				string bookmarkOrg = "";
				// get organizational fields
				splitBookmark = splitBookmark.ToLower().Replace("[ab_", "").Replace("]", "");

				if (long.TryParse(splitBookmark, out fieldID))
				{
					splitBookmark = "field";
				}
				else if (splitBookmark.ToLower().StartsWith(SettingsModal.Modal.GetServerSettings("OrganizationalUnitFieldID", -1L) + "_"))
				{
					bookmarkOrg = splitBookmark;
					splitBookmark = "organizational_unit";
				}

				if (isNew)
					orgRecipients = GetRecipentForNewItem(cdoc, splitBookmark, ref orgRecipientsParentsMap, fieldID, bookmarkOrg);
				else
					orgRecipients = GetRecipentForUpdateItem(cdoc, splitBookmark, ref orgRecipientsParentsMap, fieldID, bookmarkOrg);

				// Each value is replaced by the result of GetGroupMembers, so everything below
				// sees that result rather than the raw value.
				Dictionary<long, List<string>> orgRecipients2 = new Dictionary<long, List<string>>();
				foreach (long orgId in orgRecipients.Keys)
				{
					List<string> src = new List<string>();
					foreach (string arrValues in orgRecipients[orgId])
					{
						src.Add(WebModal.Modal.GetGroupMembers(arrValues));
					}
					orgRecipients2[orgId] = src;
				}
				orgRecipients = orgRecipients2;

				// Every split except organizational unit keeps its groups under key 0, and a new
				// item needs at least two of them.
				if (isNew && splitBookmark != "organizational_unit" && orgRecipients[0].Count < 2)
					throw new LogicException(ValidationError.NoSplitOneRecipient, ServerErrorCodes.ProblemToSplitOneUser);

				long customeFieldDocIDTemp = -1;

				// go over the organiztional values and create it
				foreach (long orgID in orgRecipients.Keys)
				{
					foreach (string recipients in orgRecipients[orgID])
					{
						// Each copy starts from cdoc, so changes made to one copy do not carry
						// into the next.
						CDocDataSet docDataSet = (CDocDataSet)cdoc.Copy();

						// Setup parents
						// Clear old parents.
						int parentsCount = docDataSet.DocParents.Rows.Count;
						// Parents are deleted from the end backwards so indexes stay valid.
						// AcceptChanges then removes them, leaving only the single parent row
						// added below.
						for (int rowIndex = parentsCount; rowIndex > 0; rowIndex--)
						{
							docDataSet.DocParents.Rows[rowIndex - 1].Delete();
						}
						docDataSet.DocParents.AcceptChanges();

						string jobRef = GuidHelper.CreateReference();
						docDataSet.PrimaryDoc.Reference = jobRef;
						// Set to No so the copy is not split again.
						docDataSet.SplitToRecipients = SplitItem.No;

						docDataSet.DocParents.AddDocParentsRow(parentId, cdoc.PrimaryDoc.Subject, false, DateTime.Now, cdoc.PrimaryDoc.DocType, jobRef);

						// Unmodified custom fields get a temporary negative DocID. The value drops
						// once per org, so all copies under one org share it (-1, then -2, ...).
						for (int i = 0; i < docDataSet.CustomFields.Count; i++)
						{
							if (docDataSet.CustomFields[i].RowState == DataRowState.Modified)
								continue;
							docDataSet.CustomFields[i].DocID = customeFieldDocIDTemp;
						}

						// Only organizational-unit splits have keys above zero. Those keys are
						// item IDs, used to tag and fill the copy's fields.
						if (orgID > 0)
						{
							this.UpdateFieldsSingelValueToRecipientsBookmark(delegateId, docDataSet, orgID);
							this.UpdateOrgFieldsValues(delegateId, docDataSet, orgID);
						}
						TaskDetails taskDetails = this.CreateTaskDetailsFromDS(docDataSet, out byUser);
						// start to create the spesific values
						taskDetails.ToRecipients = recipients.Split(new char[] { ',' }).Select(i => long.Parse(i)).ToArray();


						HashSet<long> prefetchIDs;
						Doc task = taskLogic.CreateTask(taskDetails, this.GetCustomFieldsDetailsAfterValidations(docDataSet, null), byUser, out prefetchIDs, false, null, true, false);

						// Deleted attachment rows are skipped. Saved ones (AttachID > 0) are
						// copied by ID; unsaved ones are added from their binary data.
						if (docDataSet.Attachments != null && docDataSet.Attachments.Rows.Count > 0)
						{
							foreach (CDocDataSet.AttachmentsRow attach in docDataSet.Attachments.Rows)
							{
								if (attach.RowState == DataRowState.Deleted) continue;
								if (attach.AttachID > 0)
								{
									InternalLogic.Instance.CopyAttachment(attach.AttachID, task.EntityID, attach.Name, attach.IsNotesNull() ? null : attach.Notes, attach.IsDisplayTextNull() ? null : attach.DisplayText, false);
								}
								else
								{
									AddAttachment(task.EntityID, attach.IsNameNull() ? null : attach.Name, attach.IsAttachTypeNull() ? AttachmentTypeEnum.Regular : (AttachmentTypeEnum)attach.AttachType, attach.IsNotesNull() ? null : attach.Notes, attach.IsBinaryDataNull() ? null : attach.BinaryData, attach.IsDisplayTextNull() ? null : attach.DisplayText, false, task.Reference);
								}
							}
						}
						DocCommands.UpdateDetailsTimestamp(task.EntityID);
					}
					customeFieldDocIDTemp--;
				}

			}
			catch (LogicException lex)
			{
				throw lex;
			}
			catch (Exception ex)
			{
				Log.GetLog().Error("splitTaskToRecipients Failed!!", ex);
				throw new LogicException(Strings.ProblemWithSplitToRecipients, ServerErrorCodes.ProblemToSplitOneUser);
			}
		}

		/// <summary>
		/// Update action gets all recipents with result after spliting
		/// </summary>
		/// <param name="cdoc"></param>
		/// <param name="splitBookmark"></param>
		/// <returns></returns>
		private Dictionary<long, List<string>> GetRecipentForUpdateItem(CDocDataSet cdoc, string splitBookmark, ref Dictionary<long, long> orgRecipients, long fieldID, string orgBookmark)
		{

			// For an existing item only newly added entries are split: with stored "1,2" and
			// updated "1,2,3", the group is ["3"].
			List<long> recipients = new List<long>();
			List<long> toRecipientsUpdated = new List<long>();
			List<long> oldRecipients = new List<long>();

			Dictionary<long, List<string>> orgsRecipientsDict = new Dictionary<long, List<string>>();

			Doc doc = DocCache.GetDoc(cdoc.Docs[0].DocID);

			switch (splitBookmark.ToLower())
			{
				case "cc":
					oldRecipients = doc.Viewers.ToList();
					toRecipientsUpdated = GetPrivilegedUsers(cdoc, DocRightsEnum.Viewer).ToList();
					orgsRecipientsDict[0] = toRecipientsUpdated.Where(id => !oldRecipients.Contains(id)).Select(r => r.ToString()).ToList();
					break;
				// Applies only to a static-list field with a value; otherwise no key is added and
				// the dictionary stays empty.
				case "field":
					DocCustomField orgDoccustomTemp = doc.DocCustomFieldForUserAndField(0, fieldID);
					CDocDataSet.CustomFieldsRow[] cdocorg = cdoc.GetCustomFieldRowsByFieldId(fieldID);
					if (cdocorg != null && cdocorg.Length > 0 && cdocorg[0].FieldDataType == (int)SelraNia.Common.Types.FieldDataTypeEnum.StaticList &&
									!string.IsNullOrEmpty(cdocorg[0].StringValue))
					{
						List<string> oldArray = new List<string>();
						if (orgDoccustomTemp != null && orgDoccustomTemp.StringValue != null)
							oldArray = orgDoccustomTemp.StringValue.Split(new char[] { ',' }).ToList();

						List<string> diffArray = cdocorg[0].StringValue.Split(new char[] { ',' }).ToList();
						orgsRecipientsDict[0] = diffArray.Where(id => !oldArray.Contains(id)).ToList();
					}
					break;
				// Lookup IDs already stored on the item are left out.
				case "organizational_unit":
					orgsRecipientsDict = splitTaskToRecipients_GetIdsOrganizationalField(cdoc, orgBookmark, false);
					break;
				default:
					oldRecipients = doc.Recipients.ToList();
					toRecipientsUpdated = GetPrivilegedUsers(cdoc, DocRightsEnum.Recipient).ToList();
					orgsRecipientsDict[0] = toRecipientsUpdated.Where(id => !oldRecipients.Contains(id)).Select(r => r.ToString()).ToList();
					break;
			}

			return orgsRecipientsDict;
		}

		/// <summary>
		/// Add action gets all recipents with result after spliting
		/// </summary>
		/// <param name="cdoc"></param>
		/// <param name="splitBookmark"></param>
		/// <returns></returns>
		private Dictionary<long, List<string>> GetRecipentForNewItem(CDocDataSet cdoc, string splitBookmark, ref Dictionary<long, long> orgRecipients, long fieldID, string orgBookmark)
		{

			// For a new item every current entry is split, with no comparison to stored values.
			Dictionary<long, List<string>> orgsRecipientsDict = new Dictionary<long, List<string>>();
			switch (splitBookmark.ToLower())
			{
				case "cc":
					orgsRecipientsDict[0] = GetPrivilegedUsers(cdoc, DocRightsEnum.Viewer).Select(r => r.ToString()).ToList();
					break;
				case "field":
					CDocDataSet.CustomFieldsRow[] cdocorg = cdoc.GetCustomFieldRowsByFieldId(fieldID);
					if (cdocorg != null && cdocorg.Length > 0 && cdocorg[0].FieldDataType == (int)SelraNia.Common.Types.FieldDataTypeEnum.StaticList &&
										!string.IsNullOrEmpty(cdocorg[0].StringValue))
					{
						orgsRecipientsDict[0] = cdocorg[0].StringValue.Split(new char[] { ',' }).ToList();
					}
					break;
				case "organizational_unit":
					orgsRecipientsDict = splitTaskToRecipients_GetIdsOrganizationalField(cdoc, orgBookmark, true);
					break;
				default:
					orgsRecipientsDict[0] = GetPrivilegedUsers(cdoc, DocRightsEnum.Recipient).Select(r => r.ToString()).ToList();
					break;
			}

			return orgsRecipientsDict;
		}
	}
}
