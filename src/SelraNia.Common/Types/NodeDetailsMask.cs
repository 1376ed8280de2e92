/*
 * Six const fields, each equal to the FieldDetailsValidFields member with the same DMASK_ name, so
 * masks built from either class mix freely. As C# constants, their values are copied into calling
 * assemblies at compile time.
 */
namespace SelraNia.Common.Types
{
	/// <summary>The FieldDetailsValidFields values under the name older code uses for them.</summary>
	public static class NodeDetailsMask
	{
		public const FieldDetailsValidFields DMASK_DESCRIPTION = FieldDetailsValidFields.DMASK_DESCRIPTION;
		public const FieldDetailsValidFields DMASK_INHERITS = FieldDetailsValidFields.DMASK_INHERITS;
		public const FieldDetailsValidFields DMASK_NAME = FieldDetailsValidFields.DMASK_NAME;
		public const FieldDetailsValidFields DMASK_OWNER = FieldDetailsValidFields.DMASK_OWNER;
		public const FieldDetailsValidFields DMASK_PRIVATE = FieldDetailsValidFields.DMASK_PRIVATE;
		public const FieldDetailsValidFields DMASK_PROPERTIES = FieldDetailsValidFields.DMASK_PROPERTIES;
	}
}
