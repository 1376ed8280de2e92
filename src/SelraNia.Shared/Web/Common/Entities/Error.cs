namespace SelraNia.Shared.Web.Common.Entities
{
	/// <summary>The error answer sent to the client (DataHandler, ImportLogic): a logic error's message, or the general error with the exception.</summary>
	public class Error
	{
		public bool IsLogic { get; set; }
		public string ErrorMsg { get; set; }
		public string FullException { get; set; }
	}
}
