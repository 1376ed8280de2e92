/*
 * Flags over a long that mark which user fields a change carries; Type, TypeDirty, IsPublicDirty
 * and PrincipalDetailsDirty are aliases that reuse existing bits.
 */
using System;

namespace SelraNia.Common.Types
{
	[Flags]
	public enum UserDetailsValidFields : long
	{
		None = 0,
		Department = 1L << 0,
		JobTitle = 1L << 1,
		PrincipalDetails = 1L << 2,
		UserDelegates = 1L << 3,
		UserType = 1L << 4,
		IsPrivate = 1L << 5,
		UserClient = 1L << 6,
		Type = UserType,
		TypeDirty = UserType,
		IsPublicDirty = IsPrivate,
		PrincipalDetailsDirty = PrincipalDetails,
		All = -1L,
	}
}
