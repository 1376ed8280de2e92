namespace SelraNia.Shared.Web.Common.Entities
{
	// The answer of an admin console save: whether it worked and, when not, why.
	public class BoolAndMessage
	{
		public BoolAndMessage()
		{
		}

		public BoolAndMessage(bool success)
			: this(success, null)
		{
		}

		public BoolAndMessage(bool success, string message)
		{
			Success = success;
			Message = message;
		}

		public bool Success { get; set; }
		public string Message { get; set; }
	}
}
