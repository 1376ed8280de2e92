/*
 * Adds task workflow steps to the document logic: completing many tasks at once, duplicating,
 * forwarding to new recipients, rejecting and reopening. Forward, reject and reopen each take a
 * plain and a rich comment plus SendMailEnum mail options, and return a Doc.
 */
using System.Collections.Generic;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Common.API
{
	public interface ITaskLogic : IDocLogic
	{
		List<Doc> CompleteTask(long[] taskIDs, TaskComplete[] taskCompleteParam, bool isWorkWithLowerPermissions = false);
		Doc DuplicateTask(long taskID, bool copyAttachment, bool saveAsDraft);
		Doc ForwardTask(long taskID, string comment, string richComment, long[] newRecipients, SendMailEnum mailOptionsKeys, bool addCurrentOwnerToCC);
		Doc RejectTask(long taskID, string comment, string richComment, SendMailEnum mailOptionsKeys);
		Doc ReopenTask(long taskID, string comment, string richComment, SendMailEnum mailOptionsKeys, long[] reopenForUsers, bool SkipEvent = false);
	}
}
