/*
 * Exports a task's attachments to a configured folder and runs the batch task operations complete,
 * forward, reject and reopen. The export names files after the task subject or a chosen custom
 * field, and numbers them so files already in the folder keep their names. The batch methods share
 * one shape. Exit-point modules may first inspect or replace each client dataset; then one
 * transaction saves the client's edits through UpdateDocs, runs the per-task operation, commits
 * and returns the refreshed docs. LogicException passes through untouched, any other exception
 * goes to HandleExceptionWithinContext before being rethrown, and the connection is closed on
 * every path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SelraNia.Common.API;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Shared.JobScheduler;

namespace SelraNia.Server.Logic
{
	public partial class TaskLogic : DocLogic, ITaskLogic
	{
		/// <summary>
		/// A span of twelve hours (12:00:00), shared read-only by every instance.
		/// </summary>
		private static readonly TimeSpan defaultReminderTime = new TimeSpan(12, 0, 0);

		/// <summary>
		/// Writes each attachment whose type is not LinkToDocument into the ExportPathUrl folder,
		/// named from the first ExportFieldIds field that is set on the task. Nothing is written
		/// when the path or the field list is empty, when no listed field yields a name, or when
		/// the folder does not exist. Every exception is logged here and not passed on, so a failed
		/// export never fails the caller.
		/// </summary>
		private void exportAttachments(Task task)
		{
			try
			{
				Log.GetLog().Debug("entering exportAttachments, parameter is: DocID: " + task.EntityID);
				// All three settings come from the SelraNia.Server.Export section, and ExportValue
				// defaults to Subject when unset.
				String path = GlobalSettings.ServerSettings["SelraNia.Server.Export"].AsString("ExportPathUrl", "");
				if (!String.IsNullOrEmpty(path))
				{
					Log.GetLog().Debug("path is: " + path);
					String fieldIds = GlobalSettings.ServerSettings["SelraNia.Server.Export"].AsString("ExportFieldIds", "");
					String exportValue = GlobalSettings.ServerSettings["SelraNia.Server.Export"].AsString("ExportValue", "Subject");
					if (!String.IsNullOrEmpty(fieldIds))
					{
						Log.GetLog().Debug("field Ids: " + fieldIds);
						String displayName = "";
						// Field IDs are tried in the listed order and the first that yields a
						// non-empty name wins; empty entries, as in "5,,7", are dropped.
						List<String> fieldList = fieldIds.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
						foreach (String fieldId in fieldList)
						{
							foreach (DocCustomField customField in task.DocCustomFields)
							{
								// IDs are compared as text, so an entry " 7" with a space matches
								// no field; a field counts only when its value text is non-empty.
								if (customField.FieldID.ToString().Equals(fieldId) && !String.IsNullOrEmpty(customField.Value.ToString()))
								{
									// With Subject, any matching set field gives the task subject.
									// With an ExportValue that is neither Subject nor FieldValue,
									// displayName stays empty and the search moves on to the next
									// listed ID.
									if (exportValue == "Subject")
									{
										displayName = task.Subject;
									}
									else if (exportValue == "FieldValue")
									{
										Field field = FieldCache.GetField(long.Parse(fieldId));
										switch (field.DataType)
										{
											case FieldDataTypeEnum.Text:
											case FieldDataTypeEnum.Int:
												displayName = customField.Value.ToString();
												break;
											// A List field's value is read as a bool flag; when
											// true, the lookup entry for IntValue supplies the
											// text, and when false the name stays empty.
											case FieldDataTypeEnum.List:
												if ((bool)customField.Value)
												{
													LookupValue fieldvalue = LookupValueCache.GetLookupValue(customField.IntValue);
													displayName = fieldvalue.Value;
												}
												break;
											// This continue resumes the custom-field loop and
											// skips the log and break below, so the same field ID
											// is sought among the remaining custom fields.
											default:
												Log.GetLog().Debug("fieldID " + fieldId + " exitsts in task but is of DataType " + field.DataType.ToString() + " and 'Field Value' was selected as the attachment display name - ignoring this field");
												continue;
										}
									}

									Log.GetLog().Debug("fieldID " + fieldId + " exitsts in task, file name is: " + displayName);
									break;
								}
							}

							if (!String.IsNullOrEmpty(displayName))
							{
								break;
							}
						}
						if (!String.IsNullOrEmpty(displayName))
						{
							// The listed characters become spaces before the name is used in
							// search patterns and paths.
							displayName = ReplaceIllegalCharacterInTextForExport(displayName);
							DirectoryInfo di = new DirectoryInfo(path);
							if (di.Exists)
							{
								Log.GetLog().Debug("Directory '" + di.FullName + "' exists");
								// counter is the number for the next file name: 0 means no suffix
								// and n means "(n)". An existing file named exactly displayName
								// plus an extension sets it to 1, and numbered files raise it past
								// the highest number, so Report.pdf and Report(2).pdf leave it at
								// 3.
								int counter = 0;

								List<FileInfo> files = di.GetFiles(displayName + ".*").ToList();
								// Plain-name matches are listed first, so their reset to 1 comes
								// before any numbered file can raise the counter.
								files.AddRange(di.GetFiles(displayName + "(*").ToList());
								foreach (FileInfo file in files)
								{
									if (file.Name.Length > displayName.Length && file.Name[displayName.Length] == '(')
									{
										// The digits are read between the name and the last ')'.
										// For Report(12).pdf with displayName Report, length is 9
										// - 7 = 2 and the substring from index 7 is "12";
										// Report(a).pdf does not parse and is ignored.
										int length = file.Name.LastIndexOf(")") - (file.Name.LastIndexOf("(") + 1);
										int number = 0;
										if (int.TryParse(file.Name.Substring(displayName.Length + 1, length), out number))
										{
											counter = counter <= number ? number + 1 : counter;
										}
									}
									else
									{
										counter = 1;
									}
								}

								// Data is fetched for every attachment, but only non-link
								// attachments are written, each using one counter value. With no
								// existing files, the first is saved as Report.pdf and the next as
								// Report(1).docx.
								foreach (Attachment attachment in task.Attachments)
								{
									AttachmentData attachmentData = Data.DocCommands.GetAttachmentData(attachment.EntityID);
									if (attachment.AttachType != AttachmentTypeEnum.LinkToDocument)
									{
										String fileSufix = "";
										// The suffix keeps the extension from the last dot, dot
										// included; a name without a dot is written with no
										// extension.
										int dotIndex = attachment.Name.LastIndexOf(".");
										List<String> fileAttachmentData = dotIndex < 0
											? new List<string>() { attachment.Name }
											: new List<string>() { attachment.Name.Substring(0, dotIndex), attachment.Name.Substring(dotIndex) };
										if (fileAttachmentData.Count > 1)
										{
											fileSufix = fileAttachmentData[1];
										}

										String fullDisplayName = displayName + (counter == 0 ? "" : "(" + counter + ")") + fileSufix;

										// WriteAllBytes overwrites a file already at that path.
										File.WriteAllBytes(di.FullName + "/" + fullDisplayName, attachmentData.Data);
										counter += 1;
										Log.GetLog().Debug("Attachment '" + attachment.Name + "' was saved to '" + di.FullName + "' as '" + fullDisplayName + "'");
									}
								}

								Log.GetLog().Debug("exiting exportAttachments");
								return;
							}
							else
							{
								Log.GetLog().Debug("Directory '" + path + "' doesnt exists");
							}
						}
						else
						{
							Log.GetLog().Debug("None of the field IDs given exist in this task - exiting exportAttachments");
						}
					}
					else
					{
						Log.GetLog().Debug("fieldIds is empty - exiting exportAttachments");
					}
				}
				else
				{
					Log.GetLog().Debug("path is empty - exiting exportAttachments");
				}

			}
			catch (Exception e)
			{
				Log.GetLog().Error("Error in exportAttachments", e);
			}
		}

        /// <summary>
        /// Returns the text with each listed character, including the curly quotes ‘ and “,
        /// replaced by one space. The length is unchanged, so "a/b:c" becomes "a b c"; null text
        /// throws.
        /// </summary>
        public static string ReplaceIllegalCharacterInTextForExport(string text)
		{
			text = text.Replace("#", " ")
			.Replace("<", " ")
			.Replace("$", " ")
			.Replace("+", " ")
			.Replace("%", " ")
			.Replace(">", " ")
			.Replace("!", " ")
			.Replace("`", " ")
			.Replace("&", " ")
			.Replace("*", " ")
			.Replace("‘", " ")
			.Replace("|", " ")
			.Replace("{", " ")
			.Replace("?", " ")
			.Replace("“", " ")
			.Replace("=", " ")
			.Replace("}", " ")
			.Replace("/", " ")
			.Replace(":", " ")
			.Replace("\\", " ")
			.Replace("@", " ");

			return text;
		}

		struct valueSubject
		{
			public string Value;
			public string Subject;
		}

		/// <summary>
		/// Handler signatures for the Before and After notifications around each task operation,
		/// each taking the sender and its matching event-args type.
		/// </summary>
		public delegate void AfterChangeTaskCreatorEventHandler(object sender, AfterChangeTaskCreatorEventArgs args);
		public delegate void AfterCompleteTaskEventHandler(object sender, AfterCompleteTaskEventArgs args);
		public delegate void AfterCreateTaskEventHandler(object sender, AfterCreateTaskEventArgs args);
		public delegate void AfterDuplicateTaskEventHandler(object sender, AfterDuplicateTaskEventArgs args);
		public delegate void AfterForwardTaskEventHandler(object sender, AfterForwardTaskEventArgs args);
		public delegate void AfterRejectTaskEventHandler(object sender, AfterRejectTaskEventArgs args);
		public delegate void AfterReopenTaskEventHandler(object sender, AfterReopenTaskEventArgs args);
		public delegate void AfterSetReminderForMeEventHandler(object sender, AfterSetReminderForMeEventArgs args);
		public delegate void AfterSetReminderForRecipientsEventHandler(object sender, AfterSetReminderForRecipientsEventArgs args);
		public delegate void AfterUpdateTaskEventHandler(object sender, AfterUpdateTaskEventArgs args);
		public delegate void AfterUpdateTaskUsersEventHandler(object sender, AfterUpdateTaskUsersEventArgs args);
		public delegate void BeforeChangeTaskCreatorEventHandler(object sender, BeforeChangeTaskCreatorEventArgs args);
		public delegate void BeforeCompleteTaskEventHandler(object sender, BeforeCompleteTaskEventArgs args);
		public delegate void BeforeCreateTaskEventHandler(object sender, BeforeCreateTaskEventArgs args);
		public delegate void BeforeDuplicateTaskEventHandler(object sender, BeforeDuplicateTaskEventArgs args);
		public delegate void BeforeForwardTaskEventHandler(object sender, BeforeForwardTaskEventArgs args);
		public delegate void BeforeRejectTaskEventHandler(object sender, BeforeRejectTaskEventArgs args);
		public delegate void BeforeReopenTaskEventHandler(object sender, BeforeReopenTaskEventArgs args);
		public delegate void BeforeSetReminderForMeEventHandler(object sender, BeforeSetReminderForMeEventArgs args);
		public delegate void BeforeSetReminderForRecipientsEventHandler(object sender, BeforeSetReminderForRecipientsEventArgs args);
		public delegate void BeforeUpdateTaskEventHandler(object sender, BeforeUpdateTaskEventArgs args);
		public delegate void BeforeUpdateTaskUsersEventHandler(object sender, BeforeUpdateTaskUsersEventArgs args);

		/// <summary>
		/// Runs exit-point modules per task, then in one transaction saves the client datasets and
		/// hands the task IDs and parameters to CompleteTask, returning the docs it gives back.
		/// tasks[i] is paired with completeParams[i], so completeParams must be at least as long as
		/// tasks.
		/// </summary>
		public CDocDataSet[] CompleteTasks(Int64 accountID, CDocDataSet[] tasks, TaskComplete[] completeParams)
		{

            Stopwatch stopWathc = new Stopwatch();
            stopWathc.Start();
			// Search for registered exit point modules
			IList<IExitPointModule<IEntityEvents>> modules = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
			ExitPointContext context = CreateExitPointContext();
			// Call exit point modules
			for (int i = 0; i < tasks.Length; i++)
			{
				IExitPointResult<DataSet> exitPointResult;
				ItemEvent itemEvent = 0;

				// Approve, Reject and Reopen map to After item events, which are passed to
				// BeforeItemEvent; Complete and any other action skip the modules for that task.
				switch (completeParams[i].CompleteAction)
				{
					case CompleteActionEnum.Approve:
						itemEvent = ItemEvent.AfterTaskApprove;
						break;
					case CompleteActionEnum.Reject:
						itemEvent = ItemEvent.AfterTaskReject;
						break;
					case CompleteActionEnum.Complete:
						continue;
					case CompleteActionEnum.Reopen:
						itemEvent = ItemEvent.AfterTaskReopen;
						break;
					default:
						continue;
				}

				foreach (IExitPointModule<IEntityEvents> module in modules)
				{
					try
					{
						// A module may replace tasks[i] through ref, and UpdateDocs later receives
						// the replaced dataset. A module that throws is reported, and the next
						// module still runs.
						exitPointResult = module.Instance.BeforeItemEvent(context, itemEvent, ref tasks[i]);
					}
					catch (Exception e)
					{
						HadleExitPointError(module, e);
						continue;
					}

					HandleExitPointResult(module, itemEvent, exitPointResult);
				}
			}

            stopWathc.Stop();
            // The whole module phase is timed under AfterTaskApprove, whatever actions the batch
            // held.
            StandAloneLogic.TraceExitPointTiming(modules, ItemEvent.AfterTaskApprove, stopWathc.ElapsedMilliseconds);

			using (ConnectionContext con = ConnectionContext.Current)
			{
				try
				{
					con.Open();
					con.BeginTransaction("CompleteTasks");

					// Update doc entities from client -
					// this should handle timestamps, docowners, docusers and custom fields data

					if (tasks != null && tasks.Length > 0)
					{
						// The client's edits are saved in the transaction before FillUserResponse
						// and CompleteTask run.
						UpdateDocs(tasks);
					}
					Int64[] taskIDs = new Int64[tasks.Length];
                    for (int i = 0; i < tasks.Length; ++i)
                    {
                        // FillUserResponse may change completeParams[i] through ref before it
                        // reaches CompleteTask; each task ID is read from the first Docs entry of
                        // its dataset.
                        FillUserResponse(tasks[i], ref completeParams[i]);
                        taskIDs[i] = tasks[i].Docs[0].DocID;
                    }

                    // Only the docs returned here are converted, and only after Commit succeeds.
                    List<Doc> updatedTasks = CompleteTask(taskIDs, completeParams, false);

                    con.Commit();
                    return DataUtil.ConvertToClientDocDataSet(updatedTasks);
                }
                catch (LogicException)
                {
                    // LogicException skips HandleExceptionWithinContext; every other exception
                    // goes through it first.
                    throw;
                }
                catch (Exception e)
                {
                    HandleExceptionWithinContext(con, e);
                    throw;
                }
                finally
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Saves the client datasets, then forwards each task in array order within one
        /// transaction, with forwardParams[i] supplying recipients, comments and mail options for
        /// tasks[i]. No exit-point modules run here, and the result is read back from DocCache by
        /// task ID.
        /// </summary>
        public CDocDataSet[] ForwardTasks(Int64 accountID, CDocDataSet[] tasks, TaskForward[] forwardParams)
        {
            using (ConnectionContext con = ConnectionContext.Current)
            {
                try
                {
                    con.Open();
					con.BeginTransaction("ForwardTasks");

                    // Update doc entities from client -
                    // this should handle timestamps, docowners, docusers and custom fields data

                    UpdateDocs(tasks);

                    Int64[] taskIDs = new Int64[tasks.Length];
                    for (int i = 0; i < tasks.Length; ++i)
                    {
                        taskIDs[i] = tasks[i].Docs[0].DocID;
                        // A throw from ForwardTask on any task skips Commit, so no forward in the
                        // batch is committed.
                        ForwardTask(taskIDs[i], forwardParams[i].Comment, forwardParams[i].RichComment, forwardParams[i].NewRecipients, forwardParams[i].MailOptionsKeys, forwardParams[i].AddCurrentOwnerToCC);
                    }

                    con.Commit();
                    // Convert hashtable of docs to cdocdataset
                    return DataUtil.ConvertToClientDocDataSet(DocCache.GetDocs(taskIDs));
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    HandleExceptionWithinContext(con, e);
                    throw;
                }
                finally
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Follows the shape of ForwardTasks, calling RejectTask with each task's comment, rich
        /// comment and mail options; tasks and rejectParams are parallel arrays.
        /// </summary>
        public CDocDataSet[] RejectTasks(Int64 accountID, CDocDataSet[] tasks, TaskReject[] rejectParams)
        {
            using (ConnectionContext con = ConnectionContext.Current)
            {
                try
                {
                    con.Open();
					con.BeginTransaction("RejectTasks");

                    // Update doc entities from client -
                    // this should handle timestamps, docowners, docusers and custom fields data

                    UpdateDocs(tasks);

                    Int64[] taskIDs = new Int64[tasks.Length];
                    for (int i = 0; i < tasks.Length; ++i)
                    {
                        taskIDs[i] = tasks[i].Docs[0].DocID;
                        RejectTask(taskIDs[i], rejectParams[i].Comment, rejectParams[i].RichComment, rejectParams[i].MailOptionsKeys);
                    }

                    con.Commit();
                    // Convert hashtable of docs to cdocdataset
                    return DataUtil.ConvertToClientDocDataSet(DocCache.GetDocs(taskIDs));
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    HandleExceptionWithinContext(con, e);
                    throw;
                }
                finally
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Task IDs come from reopenParams, not from the datasets. When modules are registered,
        /// tasks may be null or hold null entries: missing datasets are built from DocCache so each
        /// module sees a dataset for every task.
        /// </summary>
        public CDocDataSet[] ReopenTasks(Int64 accountID, CDocDataSet[] tasks, TaskReopen[] reopenParams)
        {
            Stopwatch stopWathc = new Stopwatch();
            stopWathc.Start();

            // Search for registered exit point modules
            IList<IExitPointModule<IEntityEvents>> modules = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
            ExitPointContext context = CreateExitPointContext();
                        
            // With no modules the datasets stay as passed, and a null tasks array then skips
            // UpdateDocs below.
            if (modules.Count > 0)
            {
                if (tasks == null)
                {
                    tasks = new CDocDataSet[reopenParams.Length];
                }

                // Call exit point modules
                for (int i = 0; i < tasks.Length; i++)
                {
                    // Entry i is filled from reopenParams[i].TaskID, so positions in tasks must
                    // line up with reopenParams.
                    if (tasks[i] == null)
                    {
                        Doc task = DocCache.GetDoc(reopenParams[i].TaskID);
                        tasks[i] = DataUtil.ConvertToClientDocDataSet(task);
                    }

                    foreach (IExitPointModule<IEntityEvents> module in modules)
                    {
                        IExitPointResult<DataSet> exitPointResult;
                        try
                        {
                            exitPointResult = module.Instance.BeforeItemEvent(context, ItemEvent.BeforeTaskReopen, ref tasks[i]);
                        }
                        catch (Exception e)
                        {
                            HadleExitPointError(module, e);
                            continue;
                        }

                        HandleExitPointResult(module, ItemEvent.BeforeTaskReopen, exitPointResult);
                    }
                }
            }

            stopWathc.Stop();
            StandAloneLogic.TraceExitPointTiming(modules, ItemEvent.BeforeTaskReopen, stopWathc.ElapsedMilliseconds);

            using (ConnectionContext con = ConnectionContext.Current)
            {
                try
                {
                    con.Open();
                    con.BeginTransaction("ReopenTasks");

                    // Validate tasks exist in DB prior to update
                    for (int i = 0; i < reopenParams.Length; i++)
                    {
                        // Every task's timestamp is checked against the cached doc before any
                        // client change is saved.
                        ValidateTimestampForUpdate(DocCache.GetDoc(reopenParams[i].TaskID), reopenParams[i].Timestamp);
                    }

                    // Update doc entities from client -
                    // this should handle timestamps, docowners, docusers and custom fields data

                    if (tasks != null && tasks.Length > 0)
                    {
                        // When modules filled tasks from DocCache, those datasets are the ones
                        // saved here.
                        UpdateDocs(tasks);
                    }

                    Int64[] taskIDs = new Int64[reopenParams.Length];
                    for (int i = 0; i < reopenParams.Length; ++i)
                    {
                        taskIDs[i] = reopenParams[i].TaskID;
                        // Tasks are reopened in reopenParams order, each with its own comment,
                        // mail options and ReopenForUsers list.
                        ReopenTask(reopenParams[i].TaskID, reopenParams[i].Comment, reopenParams[i].RichComment, reopenParams[i].MailOptionsKeys, reopenParams[i].ReopenForUsers, false);
                    }

                    con.Commit();

                    // Convert hashtable of docs to cdocdataset
                    return DataUtil.ConvertToClientDocDataSet(DocCache.GetDocs(taskIDs));
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    HandleExceptionWithinContext(con, e);
                    throw;
                }
                finally
                {
                    con.Close();
                }
            }
        }
    }
}
