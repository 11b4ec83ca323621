/*
 * Manages the plugin's login state, which lives in the shared SettingsServices.currentUser object.
 * Login fills its token, name, email, password and id from a server reply, the getters and
 * HasToken read them back, and LogOff deletes them again. Login and IsPluginCurrentVersion post a
 * JSON body to a path under SettingsServices.urlBase through the shared AugeClient and block until
 * the reply arrives. Both reject replies that are empty or start with '<', and show wrapped
 * network errors in message boxes instead of throwing them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using static System.Net.WebRequestMethods;

namespace Fendelor.Plugin.Services
{
    public class LoginServices
    {

        /// <summary>
        /// Gets the name of the current user.
        /// </summary>
        /// <returns>
        /// The name of the current user, <c>null</c> if there is no current
        /// user.
        /// </returns>
        public static string GetCurrentUserName()
        {
            var user = SettingsServices.currentUser;
            // If reading the member throws, for instance when currentUser is null or the entry was
            // deleted by LogOff, the catch turns that into a null result; the two getters below
            // work the same way.
            try
            {
                return user.name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the email address of the current user.
        /// </summary>
        /// <returns>
        /// The email address of the current user, <c>null</c> if there is
        /// no current user.
        /// </returns>
        public static string GetCurrentEmail()
        {
            var user = SettingsServices.currentUser;
            try
            {
                return user.email;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the password of the current user.
        /// </summary>
        /// <returns>
        /// The password of the current user, <c>null</c> if there is no
        /// current user.
        /// </returns>
        public static string GetCurrentPassword()
        {
            var user = SettingsServices.currentUser;
            try
            {
                return user.password;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Logs the current user off.
        /// </summary>
        /// <remarks>
        /// If there is no logged on user, no action is performed.
        /// </remarks>
        public static void LogOff()
        {
            // The user object is treated as a string-keyed dictionary so entries can be deleted
            // rather than set to null; Remove on a key that is already absent just returns false,
            // so calling LogOff twice does no harm.
            IDictionary<string, object> user = (IDictionary<string, object>)SettingsServices.currentUser;
            // Once the token entry is gone, HasToken reports false.
            user.Remove("token");
            user.Remove("email");
            user.Remove("name");
            user.Remove("password");
            user.Remove("id");
        }

        #region Plugin Login
        /// <summary>
        /// Log in to the service and look for an already registered user.
        /// </summary>
        public static bool Login(string email, string password)
        {
            try
            {
                // The request body is {email, password, plug: "1"}, sent as UTF-8 JSON.
                string url = SettingsServices.urlBase + "user_login";
                dynamic json_account = new
                {
                    email = email,
                    password = password,
                    plug = "1"
                };

                var stringContent = new StringContent(JsonConvert.SerializeObject(json_account), Encoding.UTF8, "application/json");
                // This protocol list is set process-wide, not per request, and allows TLS 1.0, 1.1
                // and 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                // Waiting on .Result wraps transport failures in an AggregateException, the only
                // type the catch below handles; errors from JObject.Parse or from reading the
                // reply's keys reach the caller.
                string content = SettingsServices.AugeClient.PostAsync(url, stringContent).Result.Content.ReadAsStringAsync().Result;

                // An empty body or one starting with '<' is taken as a markup reply rather than
                // JSON, so the user sees a generic error followed by the raw body.
                if(content.Length == 0 || content[0].ToString() == "<")
                {
                    MessageBox.Show("Erro ao fazer contato com o servidor");
                    MessageBox.Show(content);
                    return false;
                }

                JObject jobj = JObject.Parse(content);

                // A JSON boolean true converts to the string "True", so only that value counts as
                // success; a string "true" does not.
                if (jobj["success_feedback"]["success"].ToString() == "True")
                {
                    SettingsServices.currentUser.token = jobj["token"].ToString();
                    SettingsServices.currentUser.name = jobj["user"]["name"].ToString();
                    SettingsServices.currentUser.email = jobj["user"]["email"].ToString();
                    // The password comes from the argument, not from the reply, and id is stored
                    // as the raw JToken without conversion.
                    SettingsServices.currentUser.password = password;
                    SettingsServices.currentUser.id = jobj["user"]["id"];
                    return true;
                }

                return false;
            }
            catch (AggregateException erro)
            {
                foreach (var item in erro.InnerExceptions)
                {
                    // One specific HResult gets a connection hint; any other exception shows its
                    // message with its HResult appended, so message "X" with HResult -1 displays
                    // as "X-1".
                    if (item.HResult == -2146233088)
                    {
                        MessageBox.Show("ConnectionError: Please, check your internet connection.");
                    }
                    else
                    {
                        MessageBox.Show(item.Message + item.HResult.ToString());
                    }
                    StringBuilder mensagem = new StringBuilder();
                    mensagem.AppendLine(item.InnerException?.Message);
                    mensagem.AppendLine(item.InnerException?.HResult.ToString());
                    mensagem.AppendLine(item.InnerException?.StackTrace);
                }
                return false;
            }
        }

        /// <summary>
        /// Check if the user is connected to the service using the plugin.
        /// </summary>
        public static bool HasToken()
        {
            // If reading the token throws, the catch also returns false, so this check never
            // throws.
            try
            {
                if (SettingsServices.currentUser.token == null)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if the version of the current plugin is compatible with the 
        /// API.
        /// </summary>
        public static bool IsPluginCurrentVersion(string plugin_name)
        {
            try
            {
                string url = SettingsServices.urlBase + "plugin_version";
                
                // The body is {app_version, app_name}, with the local version taken from
                // SettingsServices.plugin_version.
                dynamic version = new
                {
                    app_version = SettingsServices.plugin_version,
                    app_name = plugin_name
                };

                var stringContent = new StringContent(JsonConvert.SerializeObject(version), Encoding.UTF8, "application/json");
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                string content = SettingsServices.AugeClient.PostAsync(url, stringContent).Result.Content.ReadAsStringAsync().Result;

                if (content.Length == 0 || content[0].ToString() == "<")
                {
                    MessageBox.Show("Erro ao fazer contato com o servidor");
                    MessageBox.Show(content);
                    return false;
                }

                JObject jobj = JObject.Parse(content);
                // This is an exact string match, so "1.0" from the server and a local "1.0.0"
                // count as different versions.
                if (jobj["app_version"].ToString() == SettingsServices.plugin_version)
                {
                    return true;
                }

                return false;
            }
            catch (AggregateException erro)
            {
                // Each wrapped exception produces two boxes: its own message and HResult, then the
                // message, HResult and stack trace of its inner exception, with blank lines
                // wherever that inner exception is null.
                foreach (var item in erro.InnerExceptions)
                {
                    MessageBox.Show(item.Message + item.HResult.ToString());
                    StringBuilder mensagem = new StringBuilder();
                    mensagem.AppendLine(item.InnerException?.Message);
                    mensagem.AppendLine(item.InnerException?.HResult.ToString());
                    mensagem.AppendLine(item.InnerException?.StackTrace);
                    MessageBox.Show(mensagem.ToString());
                }
                return false;
            }
        }
        #endregion
    }
}
