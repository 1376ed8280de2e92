/*
 * A long [Flags] mask with one bit per field detail, bits 0 to 5. The DMASK_ members are aliases
 * of the same six bits, and All, as -1, sets all 64 bits.
 */
using System;

namespace SelraNia.Common.Types
{
	[Flags]
	public enum FieldDetailsValidFields : long
	{
		None = 0,
		Description = 1L << 0,
		InheritsFrom = 1L << 1,
		IsPrivate = 1L << 2,
		Name = 1L << 3,
		OwnerID = 1L << 4,
		Properties = 1L << 5,
		DMASK_DESCRIPTION = Description,
		DMASK_INHERITS = InheritsFrom,
		DMASK_NAME = Name,
		DMASK_OWNER = OwnerID,
		DMASK_PRIVATE = IsPrivate,
		DMASK_PROPERTIES = Properties,
		All = -1L,
	}
}
