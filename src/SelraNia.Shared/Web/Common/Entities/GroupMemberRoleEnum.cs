namespace SelraNia.Shared.Web.Common.Entities
{
	public enum GroupMemberRoleEnum
	{
		Manager,
		User,
	}
}
