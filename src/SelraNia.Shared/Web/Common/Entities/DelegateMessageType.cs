namespace SelraNia.Shared.Web.Common.Entities
{
	public enum DelegateMessageType
	{
		add,
		remove,
	}
}
