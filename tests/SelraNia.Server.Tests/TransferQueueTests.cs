using System.Reflection;
using SelraNia.Jobs;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The jobs host's transfer queue (TransferQueueWorker.ProcessNew, every TransferInterval): each queued transfer is taken
	// once, even when its status report does not reach the admin console's hub that writes it in the row.
	[Collection("Application")]
	public class TransferQueueTests
	{
		[Fact]
		public void ProcessNew_TakesEachQueuedTransferOnce()
		{
			DashboardCall call = new DashboardCall();
			// Answers are consumed in the order the commands run: the new IDs, the transfer's row,
			// three user lookups, and then the second poll's empty result.
			call.Db.Answer(FakeDb.Rows("TransferID", new object[] { 900001 }));
			// ByDates: a transfer the worker can't carry out, failed at once
			call.Db.Answer(FakeDb.Rows("TransferID,TransferType,SourceUser,TargetUser,CreatedBy,Status", new object[] { 900001, (int)SelraNia.Shared.Web.Common.Entities.Enums.TransferTypeEnum.ByDates, 7, 8, 5, 0 }));
			// its creator, source and target users (not found), then no queued transfer after it
			call.Db.Answer(new System.Data.DataTable());
			call.Db.Answer(new System.Data.DataTable());
			call.Db.Answer(new System.Data.DataTable());
			call.Db.Answer(FakeDb.Rows("TransferID"));

			// lastTransferID is static and outlives this test, so it is saved and put back to keep
			// 900001 from making later polls skip transfers.
			FieldInfo last = typeof(TransferQueueWorker).GetField("lastTransferID", BindingFlags.NonPublic | BindingFlags.Static);
			object lastBefore = last.GetValue(null);
			try
			{
				// ProcessNew runs twice, and the second poll must ask only past 900001 instead of
				// taking it again.
				call.Run(context => { TransferQueueWorker.ProcessNew(); TransferQueueWorker.ProcessNew(); }, "", "IsNLBNotStickySession", "True");
			}
			finally
			{
				last.SetValue(null, lastBefore);
			}

			// The first poll starts from 0.
			Assert.EndsWith("AND TransferID > 0 ORDER BY TransferID", call.Db.Commands[0]);
			Assert.Equal("SELECT * FROM ABTransferQueue WHERE TransferID = 900001", call.Db.Commands[1]);
			Assert.EndsWith("AND TransferID > 900001 ORDER BY TransferID", call.Db.Commands[call.Db.Commands.Count - 1]);
			// No command updates the transfer's row itself.
			Assert.DoesNotContain(call.Db.Commands, c => c.Contains("UPDATE"));
		}
	}
}
