/*
 * Reads the "Users" request value as a JSON list of ID/Name pairs, with an empty list as the
 * default. It passes the list to the dashboard user modal to set each principal's job and writes
 * back the returned count as JSON.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.UserModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class SetUsersJobHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			// [{ ID: principalID, Name: job title }, ...]
			var usersJobs = context.GetValue("Users", "[]").ToObject<List<IDNameItem>>();

			int updated = Modal.SetUsersJobByID(usersJobs);

			context.Write(updated.ToJSON());
		}
	}
}
