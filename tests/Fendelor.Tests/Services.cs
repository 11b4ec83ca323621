using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Autodesk.Revit.UI;
using Fendelor.Plugin.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fendelor.Tests {
    /// <summary>
    /// Starts moto_server and the server replacement on free loopback ports and points the
    /// library at them; ends both at the end.
    /// </summary>
    public class Services : IDisposable {
        public const string Email = "ana@example.com", Password = "secret", UserName = "Ana Souza", Bucket = "upload.example";
        public List<string> ServerLog = new List<string>();
        public AmazonS3Client S3;
        Process moto, server;

        public Services() {
            int motoPort = FreePort(), serverPort = FreePort();
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:" + motoPort);
            moto = Start("moto_server", "-H 127.0.0.1 -p " + motoPort, motoPort);
            server = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FendelorServer.exe") + " " + serverPort, serverPort);
            SettingsServices.urlBase = "http://127.0.0.1:" + serverPort + "/";
            // The host joins the add-in: App.OnStartup sets the partner token and plug-in version.
            Autodesk.Revit.Program.StartAddIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fendelor.addin"), new UIControlledApplication());
            S3 = new AmazonS3Client(new BasicAWSCredentials("test", "test"), new AmazonS3Config { RegionEndpoint = RegionEndpoint.USEast1, ForcePathStyle = true });
        }

        public static int FreePort() {
            TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        Process Start(string fileName, string arguments, int port) {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (ServerLog) ServerLog.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; i < 100; i++) {
                try {
                    new TcpClient("127.0.0.1", port).Close();
                    return process;
                } catch (SocketException) {
                    Thread.Sleep(200);
                }
            }
            throw new Exception(fileName + " did not start");
        }

        string LastLine(string endpoint) {
            lock (ServerLog) return ServerLog.Last(line => line.StartsWith(endpoint + " "));
        }

        /// <summary>
        /// The body of the last request to an endpoint, as the server printed it.
        /// </summary>
        public JObject LastRequest(string endpoint) {
            string line = LastLine(endpoint);
            return JObject.Parse(line.Substring(endpoint.Length + 1, line.IndexOf(" -> ") - endpoint.Length - 1));
        }

        /// <summary>
        /// The server's last answer to an endpoint, as it printed it.
        /// </summary>
        public JObject LastAnswer(string endpoint) {
            string line = LastLine(endpoint);
            return JObject.Parse(line.Substring(line.IndexOf(' ', line.IndexOf(" -> ") + 4) + 1));
        }

        public long ObjectSize(string key) {
            return S3.GetObjectMetadataAsync(Bucket, key).Result.ContentLength;
        }

        public void Dispose() {
            server.Kill();
            moto.Kill();
        }

        /// <summary>
        /// Runs an action that opens modal windows, from a timer on the same thread: each message
        /// box is closed and its text kept; each other dialog gets the next step, and is closed
        /// when none is left. Answers the texts of the message boxes.
        /// </summary>
        public static List<string> Modal(Action action, params Action<Form>[] steps) {
            List<string> texts = new List<string>();
            Queue<Action<Form>> next = new Queue<Action<Form>>(steps);
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 }) {
                timer.Tick += (s, e) => {
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                    FieldInfo text = form?.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null) {
                        texts.Add((string)text.GetValue(form));
                    } else if (form != null && next.Count > 0) {
                        next.Dequeue()(form);
                        return;
                    }
                    form?.Close();
                };
                timer.Start();
                action();
            }
            return texts;
        }
    }

    [CollectionDefinition("Services")]
    public class ServicesCollection : ICollectionFixture<Services> { }
}
