namespace SelraNia.Shared.Web.Common.Entities
{
	public enum GroupMemberRoleEnum
	{
		// The stored codes: a group's manager GM.AccessRight = 1, a plain member COALESCE(GR.AccessRight, 4).
		Manager = 1,
		User = 4,
	}
}
