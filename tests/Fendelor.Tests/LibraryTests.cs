using System.IO;
using Fendelor.Plugin.Services;
using PrivoRa.Utils;
using Xunit;
using static Fendelor.Plugin.Services.ModelServices;

namespace Fendelor.Tests {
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
        }

        [Fact]
        public void ChecksPluginVersion() {
            Assert.True(LoginServices.IsPluginCurrentVersion("Revit"));
            SettingsServices.plugin_version = "1.0";
            try {
                Assert.False(LoginServices.IsPluginCurrentVersion("Revit"));
            } finally {
                SettingsServices.plugin_version = "1.1";
            }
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
            var messages = Services.Modal(() => UploadFileslS3(access, ifc, png));
            Assert.Equal(1234, services.ObjectSize(access.modelPath));
            Assert.Equal(567, services.ObjectSize(access.thumbPath));
            Assert.True((bool)services.LastAnswer("files_uploaded")["success_feedback"]["success"]);
            Assert.StartsWith("Your project was successfully uploaded!", Assert.Single(messages));

            // A token that is no longer the owner's is refused, and the user told to log in again.
            access = GetModelId("model.ifc", "model.png", "House-3D", "Revit", "2023", "English_USA");
            SettingsServices.currentUser.token = "stale";
            messages = Services.Modal(() => UploadFileslS3(access, ifc, png));
            Assert.Equal("wrong_user_token", (string)services.LastAnswer("files_uploaded")["success_feedback"]["message"]);
            Assert.Equal("The login is not the same, please make login again and resend.", Assert.Single(messages));
        }

        [Fact]
        public void UploadsByModelIdAndDeletesFiles() {
            Assert.True(LoginServices.Login(Services.Email, Services.Password));
            string ifc = TempFile("old.ifc", 300), png = TempFile("old.png", 40);
            Directory.CreateDirectory(Path.ChangeExtension(ifc, null));
            string modelId = GetModelId("old.ifc", "old.png", "Old-3D", "Revit", "2023", "English_USA").modelId;
            var messages = Services.Modal(() => UploadFileslS3(modelId, "old.ifc", ifc, png, true));
            string folder = Utilities.GetKeyDate() + modelId + "/";
            Assert.Equal(300, services.ObjectSize(folder + "old.ifc"));
            Assert.Equal(40, services.ObjectSize(folder + "old.png"));
            Assert.StartsWith("Project uploaded successful!", Assert.Single(messages));
            Assert.False(File.Exists(ifc));
            Assert.False(Directory.Exists(Path.ChangeExtension(ifc, null)));
        }

        [Fact]
        public void EncryptsAndDecrypts() {
            Assert.Equal("Fendelor ç", SecurityUtils.DecryptBase64(SecurityUtils.EncryptBase64("Fendelor ç")));
        }
    }
}
