/*
 * Pairs a principal with one delegate, each given by id, name and email, plus two int option codes
 * for email notifications, one of them for documents.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public class DelegateNotificationOptionsItems
	{
		public string DelegateEmail { get; set; }
		public long DelegateID { get; set; }
		public string DelegateName { get; set; }
		public int DocumentsEmailNotificationOptions { get; set; }
		public int EmailNotificationOptions { get; set; }
		public string PrincipalEmail { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
	}
}
