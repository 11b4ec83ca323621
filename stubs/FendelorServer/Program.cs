// Stands in for the Fendelor web service, which is not reachable here: a small HTTP server on
// 127.0.0.1 that answers the plug-in's calls (user_login, plugin_version, new_model,
// files_uploaded) in the shapes that LoginServices and ModelServices parse. State is kept in
// memory; users, partner tokens, plug-in versions, region and bucket come from the config file.
// Uploads are checked in the S3 stand-in that AWS_ENDPOINT_URL_S3 names.
// Usage: FendelorServer.exe <port> [config.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Newtonsoft.Json.Linq;

namespace FendelorServer {
    class Program {
        static JObject config;
        static AmazonS3Client s3;
        static Dictionary<string, JToken> tokens = new Dictionary<string, JToken>();
        static Dictionary<string, JObject> models = new Dictionary<string, JObject>();
        static int lastModelId = 0;

        static void Main(string[] args) {
            config = JObject.Parse(File.ReadAllText(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json")));
            s3 = new AmazonS3Client(new BasicAWSCredentials("server", "server"), new AmazonS3Config { RegionEndpoint = RegionEndpoint.GetBySystemName((string)config["s3_region"]), ForcePathStyle = true });
            try {
                s3.PutBucketAsync((string)config["s3_bucket"]).Wait();
            } catch (AggregateException) { }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            while (true) {
                HttpListenerContext context = listener.GetContext();
                string endpoint = context.Request.Url.Segments.Last();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                int status = 200;
                JObject answer;
                try {
                    answer = Answer(endpoint, JObject.Parse(body), ref status);
                } catch (Exception e) {
                    status = 400;
                    answer = new JObject { ["error"] = e.Message };
                }
                Console.WriteLine(endpoint + " " + body + " -> " + status + " " + answer.ToString(Newtonsoft.Json.Formatting.None));
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static JObject Feedback(bool success, string message) {
            return new JObject { ["success_feedback"] = new JObject { ["success"] = success, ["message"] = message } };
        }

        static string NewToken() {
            return Guid.NewGuid().ToString("N");
        }

        static JObject Answer(string endpoint, JObject request, ref int status) {
            switch (endpoint) {
                case "user_login": {
                    JToken user = config["users"].FirstOrDefault(u => (string)u["email"] == (string)request["email"]);
                    if (user == null || (string)user["password"] != (string)request["password"]) {
                        return Feedback(false, "wrong_email_or_password");
                    }
                    foreach (string old in tokens.Where(t => t.Value == user).Select(t => t.Key).ToList()) {
                        tokens.Remove(old);
                    }
                    string token = NewToken();
                    tokens[token] = user;
                    JObject answer = Feedback(true, "logged_in");
                    answer["token"] = token;
                    answer["user"] = new JObject { ["id"] = user["id"], ["name"] = user["name"], ["email"] = user["email"] };
                    return answer;
                }
                case "plugin_version":
                    return new JObject { ["app_version"] = config["plugin_versions"][(string)request["app_name"]] };
                case "new_model": {
                    JToken user;
                    if (!config["partner_tokens"].Values<string>().Contains((string)request["token"]) || !tokens.TryGetValue((string)request["user"] ?? "", out user)) {
                        status = 401;
                        return new JObject { ["error"] = "unauthorized" };
                    }
                    string id = (++lastModelId).ToString();
                    models[id] = new JObject { ["id"] = id, ["owner"] = user["id"], ["title"] = request["model_title"], ["software"] = request["software_type"],
                        ["version"] = request["software_version"], ["language"] = request["software_language"], ["uploaded"] = false };
                    string folder = user["id"] + "/" + id + "/";
                    return new JObject { ["model_id"] = id, ["s3_region"] = config["s3_region"], ["s3_bucket"] = config["s3_bucket"],
                        ["s3_key"] = NewToken(), ["s3_secret"] = NewToken(), ["s3_token"] = NewToken(), ["s3_expires"] = DateTime.UtcNow.AddHours(1).ToString("o"),
                        ["model_path"] = folder + request["model_filename"], ["thumb_path"] = folder + request["thumb_filename"] };
                }
                case "files_uploaded": {
                    JObject model = models[(string)request["model_id"]];
                    JToken user;
                    if (!tokens.TryGetValue((string)request["user"] ?? "", out user) || !JToken.DeepEquals(user["id"], model["owner"])) {
                        return Feedback(false, "wrong_user_token");
                    }
                    try {
                        if (s3.GetObjectMetadataAsync((string)config["s3_bucket"], (string)request["model_path"]).Result.ContentLength != (long)request["model_filesize"]) {
                            return Feedback(false, "uploaded_file_not_found");
                        }
                    } catch (AggregateException) {
                        return Feedback(false, "uploaded_file_not_found");
                    }
                    model["uploaded"] = true;
                    return Feedback(true, "model_uploaded");
                }
            }
            status = 404;
            return new JObject { ["error"] = "unknown endpoint " + endpoint };
        }
    }
}
