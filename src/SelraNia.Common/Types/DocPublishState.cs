using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Common.Types
{
	/// <summary>The state of a pending document publish (its Status, as an int): the codes of DocPublishStatusEnum.</summary>
	public enum DocPublishState
	{
		Pending = (int)DocPublishStatusEnum.PUBLISHING,
		Completed = (int)DocPublishStatusEnum.COMPLETED,
	}
}
