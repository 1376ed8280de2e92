using System;

namespace SelraNia.Common.Types.UserResolver
{
	/// <summary>A user as the user resolver lists it.</summary>
	[Serializable]
	public struct UserInfo
	{
		public long UserID;
		public string Name;
		public string Name2;
		public string Email;
		public string Type;
		public string JobTitle;
		public string Department;
		public PrincipalTypeEnum PrincipalType;
	}
}
