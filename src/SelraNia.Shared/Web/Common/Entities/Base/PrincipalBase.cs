/*
 * Holds the id and the name of a principal, and nothing else.
 */
namespace SelraNia.Shared.Web.Common.Entities.Base
{
	public class PrincipalBase
	{
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
	}
}
