using System.Linq;
using SelraNia.Server.Archive;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The jobs host's archive worker (where ArchiveEnabled is on): ArchiveLogic moves the items closed AutoArchivePeriod days ago
	// into the archive folder, then up to ArchiveMaxTransfer items no one keeps in another folder into the archive database.
	public class ArchiveTests
	{
		private class Archive : ArchiveLogic
		{
			public readonly FakeDb Db = new FakeDb();

			/// <summary>
			/// Every query of the worker goes to the FakeDb, whose commands are checked below.
			/// </summary>
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true)
			{
				return Db.NPocoDatabase();
			}
		}

		[Fact]
		public void ArchiveWorker_MovesClosedItemsToTheFolder_ThenTheUnkeptOnesToTheArchive()
		{
			Archive archive = null;
			CachedSettings.With(() =>
			{
				archive = new Archive();
				// The DocIDs 5 and 6 answer the TOP 50 select and reach MoveToArchiveDB joined as
				// "5,6".
				archive.Db.Answer(FakeDb.Rows("DocID", new object[] { 5L }, new object[] { 6L }));
				archive.MoveCloseItemsToArchiveFolder();
				archive.MoveToArchive();
			}, "ArchiveEnabled", "False", "AutoArchivePeriod", "30", "ArchiveMaxTransfer", "50");

			string[] commands = archive.Db.Commands.Select(c => c.Trim()).ToArray();
			Assert.Equal(6, commands.Length);
			Assert.Equal(";EXEC [dbo].[MoveCloseItemsToArchiveFolder] 30", commands[0]);
			Assert.StartsWith("SELECT DISTINCT TOP 50", commands[1]);
			Assert.Equal(";EXEC [dbo].[MoveToArchiveDB] 5,6", commands[2]);
			Assert.Equal(new[] { ";EXEC MoveToArchiveDBDeleteFromMain", ";EXEC MoveAttachmentsToArchiveDB", ";EXEC MoveAttachmentsToArchiveDBDeleteFromMain" }, commands.Skip(3));
		}
	}
}
