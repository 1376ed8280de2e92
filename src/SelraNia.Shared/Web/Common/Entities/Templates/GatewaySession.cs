namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// What an external (e-mail) link lets its receiver do with an item: the delegate, the item and the action.
	// Its text form, written into the link, is "delegateID_docID_action".
	public class GatewaySession
	{
		public GatewaySession()
		{
		}

		public GatewaySession(long delegateID, long docID, Enums.GatewayAction action)
		{
			DelegateID = delegateID;
			DocID = docID;
			Action = action;
		}

		public long DelegateID { get; set; }
		public long DocID { get; set; }
		public Enums.GatewayAction Action { get; set; }

		public override string ToString()
		{
			return DelegateID + "_" + DocID + "_" + Action;
		}
	}
}
