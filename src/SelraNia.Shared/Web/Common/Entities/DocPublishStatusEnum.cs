namespace SelraNia.Shared.Web.Common.Entities
{
	/// <summary>ABDocPublish.Status, one set of codes for what is written and read (DocPublishState takes its codes from here).</summary>
	public enum DocPublishStatusEnum
	{
		// SetDocPublishError writes -1 with the exception text, which ParseDocPublish reads under this code.
		COMPILATION_FAILED = -1,
		// No known writer gives this failure a code; kept apart from the written ones.
		GENERAL_FAILURE = -2,
		// Written by InsertToPublishQueue; no number is known, only that it is none of the failures.
		PUBLISHING = 0,
		// Written by SetDocPublishCompleted (as DocPublishState.Completed); no number is known.
		COMPLETED = 1,
	}
}
