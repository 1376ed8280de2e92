namespace SelraNia.Shared.Web.Common.Entities
{
	// A handler's plain answer: success, or the error text of a failure.
	public class JSONResult
	{
		public JSONResult()
		{
		}

		public JSONResult(bool success)
		{
			Success = success;
		}

		public JSONResult(string error)
		{
			Success = false;
			Message = error;
		}

		public bool Success { get; set; }
		public string Message { get; set; }
	}
}
