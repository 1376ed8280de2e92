/*
 * User rights as single bits, combinable with bitwise OR.
 */
namespace SelraNia.Common.Types
{
	[System.Flags]
	public enum UserAccessRightsEnum
	{
		None = 0,
		Admin = 1,
		Administrator = 2,
		Create = 4,
		Execute = 8,
		MicroSoftOfficeEdit = 16,
		Supervise = 32,
		Update = 64,
		View = 128,
	}
}
