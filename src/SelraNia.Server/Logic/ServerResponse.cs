namespace SelraNia.Server.Logic
{
	/// <summary>What WebLogic.Handshake answers a client: the server's state and, when it is not Valid, why.</summary>
	public class ServerResponse
	{
		public ResponseStatus Status { get; set; }

		public string Message { get; set; }

		/// <summary>The server authenticates its users itself (independent login validator), not through Windows.</summary>
		public bool CustomAuthentication { get; set; }
	}
}
