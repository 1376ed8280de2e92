/*
 * Queue handler that applies one field value to a set of documents and then emails the requester
 * about the outcome. AddToQueue serializes an UpdateFieldInViewInfo to JSON and stores it as an
 * UpdateFieldInView queue item. QueueItem later deserializes it, sets the thread session to the
 * delegate who created it, runs the field update and sends a success or failure email. A failure
 * email also carries the server's log files as attachments.
 */
using System;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using NPoco;

namespace SelraNia.Server.Data.Dashboard
{
	public class UpdateFieldInViewLogic : QueueLogic
	{
		#region Singleton

		/// <summary>
		/// Created on the first read of Modal and reused afterwards.
		/// </summary>
		private static UpdateFieldInViewLogic _Modal { get; set; }
		public static UpdateFieldInViewLogic Modal
		{
			get
			{
				if (_Modal == null)
				{
					_Modal = new UpdateFieldInViewLogic();
				}

				return _Modal;
			}
		}

		#endregion Singleton

		#region Methods

		public UpdateFieldInViewLogic()
		{

		}
		public void AddToQueue(long principalID, long delegateID, Shared.Web.Common.Entities.Views.UpdateFieldInViewInfo info)
		{
			Log.ServerLog.Debug("UpdateFieldInViewLogic AddToQueue Started with PrincipalID: " + principalID + ", DelegateID: " + delegateID);

			string infoJSON = JSONHelper.ToJSON(info);

			Log.ServerLog.Debug("AddToQueue infoJSON: " + infoJSON);

			AddToQueue(principalID, delegateID, QueueTypeEnum.UpdateFieldInView, infoJSON);

			Log.ServerLog.Debug("UpdateFieldInViewLogic AddToQueue Ended");
        }


		/// <summary>
		/// Returns true only when the update and the success email both complete. A null Info gives
		/// false with no email. Any exception gives false after a failure email is attempted, and
		/// an exception thrown by that failure email escapes to the caller.
		/// </summary>
		public bool QueueItem(ABQueue queue)
		{
			Log.ServerLog.Debug("UpdateFieldInViewLogic.QueueItem Started for QueueID: "+queue?.QueueID+", Info:"+queue?.Info);
			bool success = false;

			var info = JSONHelper.ToObject<Shared.Web.Common.Entities.Views.UpdateFieldInViewInfo>(queue.Info);
			if (info == null)
			{
				Log.ServerLog.Error("Error in UpdateFieldInViewLogic.QueueItem info is null");
				success = false;
			}
			else
			{
				try
				{
					// The session is set before the update so the update runs under the delegate
					// who queued the item.
					SelraNia.Common.Types.CommonSessionInfo.SetThreadSession(new SelraNia.Common.Types.CommonSessionInfo(queue.CreatedByDelegate));
					
					var principal = DashboardModal.Modal.GetPrincipal(queue.CreatedBy, false, false);

					// The field name is the field ID prefixed with "CF_", so field 42 becomes
					// "CF_42".
					var fu = new BusinessLogic.FieldUpdate(principal.PrincipalID, principal.PrincipalID, info.DocIDs.ToArray(), "CF_" + info.FieldId, info.FieldValue, true, true);

					SendEmail(queue, info, false);

					success = true;
				}
				catch (Exception ex)
				{
					Log.ServerLog.Error("UpdateFieldInViewLogic failed!!", ex);
					SendEmail(queue, info, true);
				}
				finally
				{
					Log.ServerLog.Debug("UpdateFieldInViewLogic.QueueItem Ended");
				}

			}
			return success;
		}

		/// <summary>
		/// Sends the notice from the helpdesk address setting to the item's creator, or to the
		/// delegate when a delegate created the item on someone else's behalf. The thread culture
		/// is switched to the recipient's language so the localized Strings come out in that
		/// language. A recipient whose language is "he-il" gets a right-to-left body.
		/// </summary>
		private void SendEmail(ABQueue queue, Shared.Web.Common.Entities.Views.UpdateFieldInViewInfo info, bool hasError)
		{
			var supportEmail = SettingsModal.Modal.GetServerSettings("CompanyHelpdeskEmailAddress", "");

			var hasSender2 = DashboardModal.Modal.GetPrincipal(queue.CreatedBy, false, false);

			System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(hasSender2.Lang);
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;


			Shared.Web.Common.Entities.PrincipalItem hasReceiver = null;
			string senderOp = "";
			string toEmailAdress = hasSender2.Email;
			string dirFlag = hasSender2.Lang.ToLower() == "he-il" ? " dir='rtl'" : "";
			if (queue.CreatedBy != queue.CreatedByDelegate)
			{
				hasReceiver = DashboardModal.Modal.GetPrincipal(queue.CreatedByDelegate, false, false);
				senderOp = "(" + Strings.By + " " + hasReceiver.PrincipalName + ")";
				toEmailAdress = hasReceiver.Email;

				System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(hasReceiver.Lang);
				System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;

				dirFlag = hasReceiver.Lang.ToLower() == "he-il" ? " dir='rtl'" : "";
			}

			Log.ServerLog.Info("UpdateFieldInView.SendEmail Lang: "+ System.Threading.Thread.CurrentThread.CurrentUICulture.DisplayName);

			var body = "<html><body" + dirFlag + ">";
			body += "<br />";
			// The view is looked up as the creator, not as the delegate.
			var viewItem = DashboardModal.Modal.GetView(hasSender2.PrincipalID, info.ViewId);
			body += String.Format(Strings.UpdateFieldsForView, "<b>" + viewItem.Name + "</b>");
			body += "<br />";
			body += "<br />";
			if (!hasError)
			{
				body += String.Format(Strings.SuccessfullyUpdated, viewItem.Name);
			}
			else
			{
				body += Strings.TheUpdateIsNotComplete;
				body += "<br />";
				body += Strings.CheckFieldsPermissions;
			}
			body += "</body></html>";

			var alertDetails = new SelraNia.Common.Types.AlertDetails(
								 supportEmail,
								 toEmailAdress,
								 Strings.FieldUpdates,
								 body

								 );
			// Only failure emails carry log files.
			if (hasError)
			{
				AddLogFiles(alertDetails);
			}


			Server.AdminConsole.AdminModal.EmailLogic.SendSystemAlert(alertDetails);
			Log.ServerLog.Debug("UpdateFieldInView.SendEmail Ended");
		}

		/// <summary>
		/// Attaches every file matching *.log* in the Logs folder under the application base
		/// directory. Each file is read fully into memory and attached under the name log.txt.
		/// </summary>
		private void AddLogFiles(SelraNia.Common.Types.AlertDetails alertDetails)
		{
			var appDataFolder = AppDomain.CurrentDomain.BaseDirectory;
			var logPath = System.IO.Path.Combine(appDataFolder, "Logs\\");
			var files = System.IO.Directory.GetFiles(logPath, "*.log*").ToList();
			files.ForEach(file =>
			{
				alertDetails.Attachments.Add(new SelraNia.Common.Types.AttachmentDetails
				{
					Name = "log.txt",
					Data = GetLogFile(file)
				});
			});
		}
		private byte[] GetLogFile(string filePath)
		{
			var logfile = System.IO.File.ReadAllBytes(filePath);

			return logfile;
		}
		#endregion Methods
	}
}
