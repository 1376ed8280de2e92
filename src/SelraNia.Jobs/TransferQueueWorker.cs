using System;
using System.Linq;
using Dapper;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.AdminConsole;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using AdminHubProxy = SelraNia.Server.AdminConsole.SignalR.AbHubProxy;

namespace SelraNia.Jobs
{
	// Carries out the user transfers the admin console queues (TransferUserHendler -> UsersLogic.AddToTransferQueue): the
	// oldest New row of ABTransferQueue a call (each row once: the rows after the last one taken). Its status goes the
	// one way there is, to the admin console's hub (AbHubProxy.UpdateTransferQueueStatus -> AbHub, which writes it
	// in the row through UsersLogic.UpdateTransferQueueStatus and broadcasts it): in progress before the transfer, done
	// or failed after it (in progress only for a transfer that reaches its stored procedure, so that a row failing at once
	// gets one report, not two the hub could take in either order). As with AbHubProxy, a report the hub does
	// not get is logged, not kept. A user's items go through the TransferUser stored procedure and their
	// scheduled reports through ReportsModal.TrandferUserScheduledReports; chosen items (ByIDs) and a view's items
	// (ByTopic) through TransferDocs.
	// Delayed rows (IsDelayed: Waiting) are left waiting.
	public static class TransferQueueWorker
	{
		/// <summary>
		/// Kept only in memory. After a restart the scan starts from 0 again, so rows still marked
		/// New are taken again.
		/// </summary>
		private static long lastTransferID;

		public static void ProcessNew()
		{
			var db = AdminModal.UsersLogic.GetDB(false);
			// FirstOrDefault gives 0 when no row matches. TransferID > lastTransferID means a row
			// left New by a lost status report is not retried while this process runs.
			long transferID = db.FirstOrDefault<long>("SELECT TOP 1 TransferID FROM ABTransferQueue WHERE Status = @0 AND TransferID > @1 ORDER BY TransferID", (long)TransferStatusEnum.New, lastTransferID);
			if (transferID == 0)
			{
				return;
			}
			// Set before the row is loaded and transferred, so a row that throws is not picked
			// again.
			lastTransferID = transferID;
			// If the row was deleted since the query above, this is null. The log line then throws
			// inside the try, and the row is reported Failed.
			ABTransferQueue transfer = db.FirstOrDefault<ABTransferQueue>("SELECT * FROM ABTransferQueue WHERE TransferID = @0", transferID);

			try
			{
				Log.ServerLog.Info("TransferQueueWorker: transfer " + transferID + " (" + (TransferTypeEnum)transfer.TransferType + ") from " + transfer.SourceUser + " to " + transfer.TargetUser);
				Transfer(transferID, transfer);
				// Done is reported only when Transfer returned without throwing.
				SetStatus(transferID, TransferQueueStatusEnum.Done, "");
			}
			catch (Exception ex)
			{
				Log.ServerLog.Error("TransferQueueWorker: transfer " + transferID + " failed", ex);
				// The exception message becomes the stored error text. It follows InProgress, or
				// stands alone when the failure came before the stored procedure.
				SetStatus(transferID, TransferQueueStatusEnum.Failed, ex.Message);
			}
		}

		private static void Transfer(long transferID, ABTransferQueue transfer)
		{
			// If any principal cannot be read, this throws before InProgress, so the row gets the
			// single Failed report.
			string jobTitle = AdminModal.UsersLogic.GetFullPrincipal(transfer.CreatedBy).JobTitle;
			string sourceJobTitle = AdminModal.UsersLogic.GetFullPrincipal(transfer.SourceUser).JobTitle;
			string targetJobTitle = AdminModal.UsersLogic.GetFullPrincipal(transfer.TargetUser).JobTitle;
			switch ((TransferTypeEnum)transfer.TransferType)
			{
				case TransferTypeEnum.ByUser:
					SetStatus(transferID, TransferQueueStatusEnum.InProgress, "");
					AdminCommands.TransferUser(transfer.CreatedBy, jobTitle, transfer.SourceUser, sourceJobTitle, transfer.TargetUser, targetJobTitle);
					// Scheduled reports move after the items. If this step throws, the items have
					// already moved but the row is reported Failed.
					WebModal.ReportsModal.TrandferUserScheduledReports(transfer.SourceUser, transfer.TargetUser);
					break;

				case TransferTypeEnum.ByIDs:
					// Parsed before InProgress so that bad ExtraInfo fails with one report. "12,
					// ,15" gives [12, 15]. Null or empty gives an empty array, and a non-number
					// throws FormatException.
					long[] docIDs = (transfer.ExtraInfo ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
					SetStatus(transferID, TransferQueueStatusEnum.InProgress, "");
					AdminCommands.TransferDocs(transfer.CreatedBy, jobTitle, transfer.SourceUser, sourceJobTitle, transfer.TargetUser, targetJobTitle, docIDs);
					break;

				case TransferTypeEnum.ByTopic:
					// the view of ExtraInfo and its items as the source user sees them (GetDocIDsByView's query, as the existing queue
					// takes a view's items, without its caller check: the jobs host may act as the application administrator), then as ByIDs
					CommonSessionInfo.SetThreadSession(new CommonSessionInfo(transfer.SourceUser));
					// Null ExtraInfo reads as view 0, which the check below rejects. A non-numeric
					// value throws FormatException.
					ViewItem view = DashboardModal.Modal.GetView(transfer.SourceUser, long.Parse(transfer.ExtraInfo ?? "0"));
					if (view == null || view.ViewID <= 0)
					{
						throw new InvalidOperationException("Transfer view " + transfer.ExtraInfo + " not found");
					}
					DynamicParameters parameters;
					string sql = GridLogic.Modal.GetDataQuery(transfer.SourceUser, transfer.SourceUser, view, out parameters, isDisctinct: true, isColumnsDataNeeded: false);
					long[] viewDocIDs;
					// Only the first result set is read, and its first column is taken as the item
					// ID.
					using (var reader = GridLogic.Modal.GetConn().QueryMultiple(sql, parameters))
					{
						viewDocIDs = reader.Read<long>().ToArray();
					}
					SetStatus(transferID, TransferQueueStatusEnum.InProgress, "");
					AdminCommands.TransferDocs(transfer.CreatedBy, jobTitle, transfer.SourceUser, sourceJobTitle, transfer.TargetUser, targetJobTitle, viewDocIDs);
					break;

				// Throws before any InProgress report, so the row gets only Failed.
				default:
					// ByDates (ExtraInfo: from|to): no known query reads a user's items by date
					throw new NotSupportedException("Transfer type " + (TransferTypeEnum)transfer.TransferType + " is not carried out: the first commit gives no source for its items");
			}
		}

		private static void SetStatus(long transferID, TransferQueueStatusEnum status, string err)
		{
			// The hub writes the status into the row, so without the hub the row keeps its old
			// status.
			AdminHubProxy.UpdateTransferQueueStatus(transferID, status, err);
		}
	}
}
