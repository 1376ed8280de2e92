namespace SelraNia.Server.Calculations
{
	/// <summary>
	/// The server services a calculation needs (exit points, users, templates, bookmarks, html, item creation),
	/// handed in by the modal that runs it.
	/// </summary>
	public class DelegateWrapper
	{
		public GetCalculatedValueFromExitPoint GetCalculatedValueFromExitPoint { get; set; }
		public GetCcUsers GetCcUsers { get; set; }
		public GetToUsers GetToUsers { get; set; }
		public GetFullTemplate GetFullTemplate { get; set; }
		public ReplaceBookmarkValues ReplaceBookmarkValues { get; set; }
		public StripHtml StripHtml { get; set; }
		public CreateItemAsAdmin CreateItemAsAdmin { get; set; }
	}
}
