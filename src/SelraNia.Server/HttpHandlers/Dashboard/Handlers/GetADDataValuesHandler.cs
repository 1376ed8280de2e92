using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.UserModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// Autocomplete over one Active Directory property of the users (or their e-mail).
	public class GetADDataValuesHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			string str = context.GetValue("str", "");
			string propertyName = context.GetValue("PropertyName", "");
			bool onlyByMail = context.GetValue("OnlyByMail", false);

			var values = Modal.GetADDataValues(str, propertyName, onlyByMail);

			context.Write(values.ToJSON());
		}
	}
}
