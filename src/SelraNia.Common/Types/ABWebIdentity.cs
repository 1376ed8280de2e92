using System;
using System.Text;
using System.Web;
using SelraNia.Common.Config;

namespace SelraNia.Common.Types
{
	/// <summary>
	/// Who a web request comes from. IsAuthenticated: the web server authenticated the user (AUTH_USER or LOGON_USER
	/// is set, and Name is that user). Otherwise Name and Password are the credentials of a Basic Authorization header,
	/// which the server checks itself as AuthenticationType says (appSettings "AuthenticationType": Custom, the
	/// principal's own password, or Mixed, a Windows logon; default Custom). HasCookie: the forms authentication
	/// cookie came with the request.
	/// </summary>
	public sealed class ABWebIdentity : IDisposable
	{
		public const string DefaultAuthenticationType = "Custom";

		private ABWebIdentity(string name, string password, bool isAuthenticated, bool hasCookie, string authenticationType)
		{
			Name = name ?? string.Empty;
			Password = password ?? string.Empty;
			IsAuthenticated = isAuthenticated;
			HasCookie = hasCookie;
			AuthenticationType = string.IsNullOrEmpty(authenticationType) ? DefaultAuthenticationType : authenticationType;
		}

		public string Name { get; private set; }

		public string Password { get; private set; }

		public bool IsAuthenticated { get; private set; }

		public bool HasCookie { get; private set; }

		public string AuthenticationType { get; private set; }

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
			bool isAuthenticated = !string.IsNullOrEmpty(name);
			string password = null;
			if (!isAuthenticated)
			{
				ReadBasicCredentials(request.Headers["Authorization"], out name, out password);
			}
			bool hasCookie = request.Cookies[System.Web.Security.FormsAuthentication.FormsCookieName] != null;
			return new ABWebIdentity(name, password, isAuthenticated, hasCookie, ConfigReader.GetValue("AuthenticationType"));
		}

		private static void ReadBasicCredentials(string header, out string name, out string password)
		{
			name = null;
			password = null;
			if (string.IsNullOrEmpty(header) || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
			string decoded;
			try
			{
				decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
			}
			catch (FormatException)
			{
				return;
			}
			int colon = decoded.IndexOf(':');
			name = colon < 0 ? decoded : decoded.Substring(0, colon);
			password = colon < 0 ? string.Empty : decoded.Substring(colon + 1);
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Nothing to release: the identity holds no OS handle. (The same instance is kept in the request's context
		/// parameters and read again after a using block, so its values stay.)
		/// </summary>
		public void Dispose()
		{
		}
	}
}
