namespace SelraNia.Common.Types
{
	public enum PrincipalTypeEnum
	{
		User = 1,
		/// <summary>
		/// Person and Role take 3 and 4 because they follow Group. A member inserted before them
		/// shifts both.
		/// </summary>
		Group = 2,
		// Person and Role: no stored code is known for these (DatabaseValidator writes them).
		Person,
		Role,
	}
}
