/*
 * Looks up the users whose IDs arrive as a JSON array in IDs, within SubDomainID (-1 when absent),
 * and returns them as JSON. An absent IDs value gives an empty list.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.UserModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class GetUsersByIDsHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var ids = context.GetValue("IDs", "[]").ToObject<List<long>>();
			var subDomainID = context.GetValue("SubDomainID", -1L);

			var users = Modal.GetUsersByIDs(ids, subDomainID);

			context.Write(users.ToJSON());
		}
	}
}
