using System;

namespace SelraNia.Common.Types
{
	/// <summary>Changes to a user: only the fields whose bit DetailsMask holds are applied.</summary>
	[Serializable]
	public class UserDetails : DetailsBase<UserDetailsValidFields>
	{
		public string Department { get; set; }
		public bool IsPrivate { get; set; }
		public string JobTitle { get; set; }
		public ClientType UserClient { get; set; }
		public UserTypesEnum UserType { get; set; }
		public PrincipalDetails principalDetails { get; set; }
		public long[] userDelegates { get; set; }

		public UserDetailsValidFields DetailsMask
		{
			get { return Mask; }
			set { Mask = value; }
		}
	}
}
