/*
 * Declares the per-user defaults that document creation reads: the task permission flags, whether
 * to copy the subject from the parent, a reminder date derived from a due date, a template and the
 * user's email.
 */
using System;
using SelraNia.Common.ClientDataSets;

namespace SelraNia.Server.Logic
{
	/// <summary>The defaults a new document takes from its creator (DocFactoryActions).</summary>
	public interface IDocFactoryActions
	{
		bool DefaultTaskDontCopySubjectFromParent(long userID);

		bool DefaultTaskOwnerCanClose(long userID);

		bool DefaultTaskOwnerCanEditCC(long userID);

		bool DefaultTaskOwnerCanForward(long userID);

		bool DefaultTaskOwnerCanReject(long userID);

		DateTime GetDefaultReminderDate(long userID, DateTime dueDate, DefaultReminderType reminderType);

		CTemplateDataset GetTemplate(long userID, long templateID);

		string GetUserEmail(long userID);
	}
}
