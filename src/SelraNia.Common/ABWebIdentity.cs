using System;
using System.Web;

namespace SelraNia.Common
{
	/// <summary>
	/// Who a web request comes from: the name the web server authenticated (AUTH_USER, else LOGON_USER)
	/// and whether the request carries the forms authentication cookie.
	/// </summary>
	public sealed class ABWebIdentity : IDisposable
	{
		private ABWebIdentity(string name, bool hasCookie)
		{
			Name = name ?? string.Empty;
			HasCookie = hasCookie;
		}

		public string Name { get; private set; }

		public bool HasCookie { get; private set; }

		public bool IsAuthenticated
		{
			get { return Name.Length > 0; }
		}

		public static ABWebIdentity FromHttpRequest(HttpRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			string name = request.ServerVariables["AUTH_USER"];
			if (string.IsNullOrEmpty(name))
			{
				name = request.ServerVariables["LOGON_USER"];
			}
			if (string.IsNullOrEmpty(name) && request.RequestContext != null && request.RequestContext.HttpContext != null
				&& request.RequestContext.HttpContext.User != null && request.RequestContext.HttpContext.User.Identity != null
				&& request.RequestContext.HttpContext.User.Identity.IsAuthenticated)
			{
				name = request.RequestContext.HttpContext.User.Identity.Name;
			}
			bool hasCookie = request.Cookies[System.Web.Security.FormsAuthentication.FormsCookieName] != null;
			return new ABWebIdentity(name, hasCookie);
		}

		public override string ToString()
		{
			return Name;
		}

		public void Dispose()
		{
			Name = string.Empty;
		}
	}
}
