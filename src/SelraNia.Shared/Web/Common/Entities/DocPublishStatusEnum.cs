namespace SelraNia.Shared.Web.Common.Entities
{
	public enum DocPublishStatusEnum
	{
		COMPILATION_FAILED,
		GENERAL_FAILURE,
		PUBLISHING,
	}
}
