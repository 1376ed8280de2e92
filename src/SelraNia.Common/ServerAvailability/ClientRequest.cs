using System;
using System.Web;

namespace SelraNia.Common.ServerAvailability
{
    /// <summary>
    /// Reads what a client says about itself in its request. The client sends its version in the
    /// "ClientVersion" header (or a request parameter of that name); a request without it counts as
    /// version 0.0.0.0, older than every client the server supports.
    /// </summary>
    public class ClientRequest
    {
        public const string ClientVersionKey = "ClientVersion";

        private static readonly ClientRequest s_instance = new ClientRequest();
        private static readonly Version s_unknownVersion = new Version(0, 0, 0, 0);

        private ClientRequest()
        {
        }

        public static ClientRequest Instance
        {
            get { return s_instance; }
        }

        /// <summary>The version of the client that sent the current request.</summary>
        public Version GetClientVersion()
        {
            HttpContext context = HttpContext.Current;
            if (context == null)
            {
                return s_unknownVersion;
            }

            HttpRequest request;
            try
            {
                request = context.Request;
            }
            catch (HttpException)
            {
                // no request in this context (application start, background thread)
                return s_unknownVersion;
            }

            return GetClientVersion(request);
        }

        public Version GetClientVersion(HttpRequest request)
        {
            if (request == null)
            {
                return s_unknownVersion;
            }

            string value = request.Headers[ClientVersionKey];
            if (string.IsNullOrEmpty(value))
            {
                value = request.QueryString[ClientVersionKey] ?? request.Form[ClientVersionKey];
            }

            return ParseVersion(value);
        }

        public static Version ParseVersion(string value)
        {
            Version version;
            if (!string.IsNullOrWhiteSpace(value) && Version.TryParse(value.Trim(), out version))
            {
                return version;
            }

            return s_unknownVersion;
        }
    }
}
