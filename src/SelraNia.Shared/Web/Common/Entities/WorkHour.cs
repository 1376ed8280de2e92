namespace SelraNia.Shared.Web.Common.Entities
{
	public class WorkHour
	{
		public string FromHour { get; set; }
		public string ToHour { get; set; }
	}
}
