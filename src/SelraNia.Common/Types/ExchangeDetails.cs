/*
 * A serializable record of a user's mailbox: whether it exists, its address and names, and how to
 * connect.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>A user's Exchange mailbox.</summary>
	[Serializable]
	public class ExchangeDetails
	{
		public bool Exists { get; set; }
		public string Address { get; set; }
		public string Alias { get; set; }
		public string FriendlyName { get; set; }
		public bool LegacyMailboxURI { get; set; }
		public bool SecuredProtocol { get; set; }
		public bool FormsBasedAuth { get; set; }
	}
}
