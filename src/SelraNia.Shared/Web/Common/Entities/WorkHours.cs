/*
 * A from hour and a to hour, both held as strings.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public class WorkHours
	{
		public string FromHour { get; set; }
		public string ToHour { get; set; }
	}
}
