/*
 * Resolves a comma-separated list of emails to principals and writes them back as one string. Each
 * principal appears as id|name|primary email, and the entries are joined by commas. The thread
 * session is set to the current principal before the lookup, and an empty Emails value yields an
 * empty response.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Helpers;
using System.Linq;
 using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class GetUsersStringHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var emails = context.GetValue("Emails", "");

			//current principle info
			var principal = PrincipalInfo.GetPrincipal();
			PrincipalInfo.SetThreadSession(principal.PrincipalID, principal.PrincipalID);

			var result = "";
			if (!string.IsNullOrEmpty(emails))
			{
				// The input "a, ,b" gives three parts: the blank middle one survives as an empty
				// string, because empty entries are removed before trimming.
				var emailsSplitted = emails.Split(new string[]{","},System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(m=> m.Trim()).ToArray();

                var principalList = SelraNia.Common.Config.GlobalSettings.Logic.PrincipalLogic.PrincipalsByEmail(emailsSplitted);

			    var separator = "";
				foreach (var pr in principalList)
				{
					result += separator + pr.EntityID + "|" + pr.PrincipalName + "|" + pr.EmailPrimary;
					separator = ",";
				}
			}

			context.Write(result);
		}
	}
}
