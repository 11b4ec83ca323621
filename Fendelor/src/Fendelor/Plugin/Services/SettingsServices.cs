/*
 * Process-wide static settings shared by the service calls: the endpoint base, the tokens, one
 * HttpClient and the current user object.
 */
using System.Dynamic;
using System.Net.Http;

namespace Fendelor.Plugin.Services {
    public class SettingsServices {
        public static string plugin_version;
        public static string partner_token;
        /// <summary>
        /// Endpoint names are appended directly to this value, so an override must end with a
        /// slash.
        /// </summary>
        public static string urlBase = System.Environment.GetEnvironmentVariable("FENDELOR_URL") ?? "https://server.example/API/v3/fendelor_rest.php/";

        public static HttpClient AugeClient = new HttpClient();
        public static dynamic currentUser = new ExpandoObject();
    }
}
