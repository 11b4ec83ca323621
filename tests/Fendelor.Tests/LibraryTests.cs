/*
 * Tests the library's services directly against the shared fixture: login and logoff, the plug-in
 * version check, both upload paths with their file clean-up, and the encryption round trip.
 * Unanswered points the static base address and client at a local listener that answers with an
 * empty body or not at all, so the error messages can be checked, and puts both back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using Fendelor.Plugin.Services;
using PrivoRa.Utils;
using Xunit;
using static Fendelor.Plugin.Services.ModelServices;

namespace Fendelor.Tests {
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, which these need, since they change
    /// static fields of SettingsServices and the current user that the other test class also relies
    /// on.
    /// </summary>
    [Collection("Services")]
    public class LibraryTests {
        Services services;

        public LibraryTests(Services services) {
            this.services = services;
        }

        [Fact]
        public void LogInAndOff() {
            LoginServices.LogOff();
            Assert.False(LoginServices.Login(Services.Email, "wrong"));
            Assert.Null(LoginServices.GetCurrentUserName());
            Assert.True(LoginServices.Login(Services.Email, Services.Password));
            Assert.Equal(Services.UserName, LoginServices.GetCurrentUserName());
            LoginServices.LogOff();
            Assert.Null(LoginServices.GetCurrentUserName());

            // A server that answers with an empty body, or not in time, fails the login.
            Assert.Equal("Erro ao fazer contato com o servidor", Unanswered(true, () => Assert.False(LoginServices.Login(Services.Email, Services.Password)))[0]);
            // For the timeout only the count of message boxes, one, is checked.
            Assert.Single(Unanswered(false, () => Assert.False(LoginServices.Login(Services.Email, Services.Password))));
        }

        /// <summary>
        /// Points the library, for one action, at a server that answers each request with an empty
        /// body, or never answers, past a short timeout. Answers the texts of the message boxes.
        /// </summary>
        static List<string> Unanswered(bool emptyBody, Action action) {
            // Saved here and restored in finally, so that a failed assert inside the action does
            // not leave later tests on the dead address.
            string urlBase = SettingsServices.urlBase;
            HttpClient client = SettingsServices.AugeClient;
            HttpListener listener = new HttpListener();
            SettingsServices.urlBase = "http://127.0.0.1:" + Services.FreePort() + "/";
            listener.Prefixes.Add(SettingsServices.urlBase);
            listener.Start();
            if (emptyBody) {
                // Answers only the first request, closing it with no body; any later request waits
                // like an unanswered one.
                listener.BeginGetContext(result => listener.EndGetContext(result).Response.Close(), null);
            }
            SettingsServices.AugeClient = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
            try {
                return Services.Modal(action);
            } finally {
                SettingsServices.urlBase = urlBase;
                SettingsServices.AugeClient = client;
                listener.Close();
            }
        }

        [Fact]
        public void ChecksPluginVersion() {
            Assert.True(LoginServices.IsPluginCurrentVersion("Revit"));
            // The server stub answers with the version its config lists for the app name, so a
            // local version of 1.0 makes the check false.
            SettingsServices.plugin_version = "1.0";
            try {
                Assert.False(LoginServices.IsPluginCurrentVersion("Revit"));
            } finally {
                SettingsServices.plugin_version = "1.1";
            }
            Assert.Equal("Erro ao fazer contato com o servidor", Unanswered(true, () => Assert.False(LoginServices.IsPluginCurrentVersion("Revit")))[0]);
            Assert.Equal(2, Unanswered(false, () => Assert.False(LoginServices.IsPluginCurrentVersion("Revit"))).Count);
        }

        static string TempFile(string name, int size) {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        [Fact]
        public void UploadsModel() {
            Assert.True(LoginServices.Login(Services.Email, Services.Password));
            string ifc = TempFile("model.ifc", 1234), png = TempFile("model.png", 567);
            ModelBucketAccess access = GetModelId("model.ifc", "model.png", "House-3D", "Revit", "2023", "English_USA");
            var messages = Services.Modal(() => UploadFilesS3(access, ifc, png));
            Assert.Equal(1234, services.ObjectSize(access.modelPath));
            Assert.Equal(567, services.ObjectSize(access.thumbPath));
            Assert.True((bool)services.LastAnswer("files_uploaded")["success_feedback"]["success"]);
            Assert.StartsWith("Your project was successfully uploaded!", Assert.Single(messages));

            // A token that is no longer the owner's is refused, and the user told to log in again.
            access = GetModelId("model.ifc", "model.png", "House-3D", "Revit", "2023", "English_USA");
            // With this stale token the server stub finds no logged-in user and answers
            // files_uploaded with wrong_user_token, though the model itself was made under the
            // valid token.
            SettingsServices.currentUser.token = "stale";
            messages = Services.Modal(() => UploadFilesS3(access, ifc, png));
            Assert.Equal("wrong_user_token", (string)services.LastAnswer("files_uploaded")["success_feedback"]["message"]);
            Assert.Equal("The login is not the same, please make login again and resend.", Assert.Single(messages));
        }

        [Fact]
        public void UploadsByModelIdAndDeletesFiles() {
            Assert.True(LoginServices.Login(Services.Email, Services.Password));
            string ifc = TempFile("old.ifc", 300), png = TempFile("old.png", 40);
            // The folder named like the file without its extension, temp/old, is expected to be
            // removed along with the file.
            Directory.CreateDirectory(Path.ChangeExtension(ifc, null));
            string modelId = GetModelId("old.ifc", "old.png", "Old-3D", "Revit", "2023", "English_USA").modelId;
            var messages = Services.Modal(() => UploadFilesS3(modelId, "old.ifc", ifc, png, true));
            // Keys of this overload are the local date folder from GetKeyDate, then the model id,
            // then the file name, not the paths the server handed out.
            string folder = Utilities.GetKeyDate() + modelId + "/";
            Assert.Equal(300, services.ObjectSize(folder + "old.ifc"));
            Assert.Equal(40, services.ObjectSize(folder + "old.png"));
            Assert.StartsWith("Project uploaded successful!", Assert.Single(messages));
            Assert.False(File.Exists(ifc));
            Assert.False(Directory.Exists(Path.ChangeExtension(ifc, null)));

            // An upload that fails keeps the files when the caller asked to keep them.
            ifc = TempFile("kept.ifc", 300);
            Directory.CreateDirectory(Path.ChangeExtension(ifc, null));
            // missing.png is never written, so this upload fails and shows one message.
            Assert.Single(Services.Modal(() => UploadFilesS3(modelId, "kept.ifc", ifc, Path.Combine(Path.GetTempPath(), "missing.png"), false)));
            Assert.True(File.Exists(ifc));
            Assert.True(Directory.Exists(Path.ChangeExtension(ifc, null)));
        }

        [Fact]
        public void EncryptsAndDecrypts() {
            // The text holds a non-ASCII character, so the round trip also covers its encoding.
            Assert.Equal("Fendelor ç", SecurityUtils.DecryptBase64(SecurityUtils.EncryptBase64("Fendelor ç")));
        }
    }
}
