/*
 * Holds a single long, ApproverID, and nothing else.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public class IDName
	{
		public long ApproverID { get; set; }
	}
}
