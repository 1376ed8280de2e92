using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The jobs host's queue worker calls QueueLogic.QueueOne: it takes the first waiting ABQueue row, marks it in progress, runs
	// the delegate of its type and marks it done (3) or, when the delegate fails, failed (-1); the row behind runs at the next call.
	public class QueueTests
	{
		private class Queue : QueueLogic
		{
			public readonly FakeDb Db = new FakeDb();

			/// <summary>
			/// Every query goes to the fake database, whose Commands keep the SQL in the order it
			/// was sent.
			/// </summary>
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true)
			{
				return Db.NPocoDatabase();
			}
		}

		// AddSubItemsToView (and UpdateFieldInView, a view's copy) leave their work to the worker: a waiting ABQueue row of the
		// operation's type with its data, its key left to the database.
		private class SubItemsQueue : AddSubItemsToViewLogic
		{
			public readonly FakeDb Db = new FakeDb();

			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true)
			{
				return Db.NPocoDatabase();
			}
		}

		[Fact]
		public void AddSubItemsToView_IsQueuedWaiting()
		{
			SubItemsQueue queue = new SubItemsQueue();
			queue.Db.Answer(FakeDb.Rows("ID", new object[] { 42L }));

			queue.AddToQueue(3, 4, new AddSubItemsInfo { TemplateID = 7, DocIDs = new List<long> { 11 } });

			string insert = Assert.Single(queue.Db.Commands);
			Assert.StartsWith("INSERT INTO [ABQueue] ([CreatedBy],[CreatedByDelegate],[CreatedOn],[Info],[ModifiedOn],[Status],[Type])", insert);
			// Values follow the column order: CreatedBy 4 then CreatedByDelegate 3, the reverse of
			// AddToQueue's first two arguments.
			Assert.Contains("VALUES (4,3,", insert);
			// Status 1 (waiting) is followed by the type, the last two columns.
			Assert.Contains(",1," + (int)QueueTypeEnum.AddSubItemsToView + ")", insert);
			Assert.Contains("\"TemplateID\":7", insert);
		}

		[Fact]
		public void FailingRow_IsMarkedFailed_AndTheRowBehindStillRuns()
		{
			Queue queue = new Queue();
			string columns = "QueueID,Type,Status,Info,CreatedBy,CreatedByDelegate,CreatedOn,ModifiedOn";
			// There is one answer per QueueOne call: the first call takes row 1, the second row 2.
			queue.Db.Answer(FakeDb.Rows(columns, new object[] { 1, (int)QueueTypeEnum.BindView, 1, "{}", 3, 3, DateTime.Now, DateTime.Now }));
			queue.Db.Answer(FakeDb.Rows(columns, new object[] { 2, (int)QueueTypeEnum.BindView, 1, "{}", 3, 3, DateTime.Now, DateTime.Now }));
			// This replaces the BindView delegate for the whole process. The finally puts
			// BindViewLogic's back for other tests.
			QueueLogic.AddToQueueItemDelegatesDic(QueueTypeEnum.BindView, row => { if (row.QueueID == 1) throw new InvalidOperationException("bad view"); return true; });
			try
			{
				queue.QueueOne();
				queue.QueueOne();
			}
			finally
			{
				QueueLogic.AddToQueueItemDelegatesDic(QueueTypeEnum.BindView, BindViewLogic.Modal.QueueItem);
			}

			Assert.Contains("WHERE Q.Status = 1", queue.Db.Commands[0]);
			// Each update is read as status then QueueID. Row 1 goes to 2 (in progress) and then
			// -1; row 2 goes to 2 and then 3. Row 1's failure does not stop row 2.
			Assert.Equal(new[] { "2 1", "-1 1", "2 2", "3 2" }, queue.Db.Commands.Where(c => c.StartsWith("UPDATE [ABQueue]"))
				.Select(c => Regex.Match(c, @"\[Status\] = (-?\d+),.* WHERE \[QueueID\] = (\d+)$").Result("$1 $2")));
		}
	}
}
