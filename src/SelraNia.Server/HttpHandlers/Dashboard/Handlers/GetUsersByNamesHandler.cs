/*
 * Looks up users by the Names request value, passed to the user modal as one unsplit string, and
 * writes the result as JSON. An absent value falls back to an empty string.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers;
 using static SelraNia.Server.Data.Dashboard.UserModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class GetUsersByNamesHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var names = context.GetValue("Names", "");

			var users = Modal.GetUsersByNames(names);

			var response = users.ToJSON();

			context.Write(response);
		}
	}
}
