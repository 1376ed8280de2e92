/*
 * Default is the only member, zero, so unset values equal it.
 */
namespace SelraNia.Common.Types
{
	public enum AuthenticationType
	{
		Default,
	}
}
