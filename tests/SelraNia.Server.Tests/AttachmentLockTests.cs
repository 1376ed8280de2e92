using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Attachments' locks (LockAttachment, UnlockAttachment): a user locks an attachment he may edit by a row of ABAttachmentLocks.
	[Collection("Application")]
	public class AttachmentLockTests
	{
		[Fact]
		public void LockAttachment_InsertsTheLockWithItsTableColumnsOnly()
		{
			DashboardCall call = new DashboardCall();
			// the attachment as GetAttachment's read (through SqlClient) left it in its cache, still current; the items' cache made outside the request
			EntityBaseCache<Attachment>.SaveItem("5_40", new Attachment { AttachID = 40, TStamp = 3 });
			EntityBaseCache<Item>.RemoveItem(12L);
			call.Db.Answer(FakeDb.Rows("TStamp", new object[] { 3 }));
			// This answer gives the insert its new LockID.
			call.Db.Answer(FakeDb.Rows("LockID", new object[] { 77 }));
			try
			{
				call.Run(context => WebModal.Modal.LockAttachment(5, 5, 40, 12), "Key=LockAttachment&AttachID=40&DelegateID=5&DocID=12");
			}
			finally
			{
				EntityBaseCache<Attachment>.RemoveItem("5_40");
			}

			Assert.StartsWith("INSERT INTO [ABAttachmentLocks] ([AttachID],[DelegateID],[LockedOn],[PrincipalID]) VALUES (40,5,", call.Db.Commands[1]);
			// After the lock, the attachment's TStamp goes up by one, so copies cached with TStamp
			// 3 no longer count as current.
			Assert.Equal("UPDATE ABAttachments SET TStamp = TStamp + 1 WHERE AttachID = 40", call.Db.Commands[2]);
		}
	}
}
