using System;

namespace SelraNia.Common.Types
{
	/// <summary>A new user (UserLogic, handed to the user's create events).</summary>
	[Serializable]
	public class CreateUserStruct
	{
		public string UserName { get; set; }
		public string LdapID { get; set; }
		public string[] Emails { get; set; }
		public long Owner { get; set; }
		public UserTypesEnum UserType { get; set; }
		public string Language { get; set; }
		public string DateFormat { get; set; }
		public string JobTitle { get; set; }
		public long[] UserDelegates { get; set; }
	}
}
