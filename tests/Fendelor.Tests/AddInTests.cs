/*
 * Runs the UploadAuge command against the Revit stubs and the server behind the Services fixture.
 * A small saved document is built and the command is run. The test then checks the model title
 * sent, the stored objects, the thumbnail, and that no hidden elements or IFC file are left
 * behind. Last, it runs three documents for which nothing may be sent, and compares the server
 * log's length before and after.
 */
using System;
using System.Drawing;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Fendelor.Plugin.RevitPlugin.Commands;
using Fendelor.Plugin.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fendelor.Tests {
    [Collection("Services")]
    public class AddInTests {
        Services services;

        public AddInTests(Services services) {
            this.services = services;
            // The TaskDialog stub reads its answer from the console; with empty input ReadLine
            // gives null, which is not "1", so any dialog with command links closes.
            Console.SetIn(new StringReader(""));
        }

        /// <summary>
        /// A saved document whose 3D view holds levels (one hidden by a temporary hide/isolate),
        /// a link and an import.
        /// </summary>
        public static ExternalCommandData House(string version = "2023", LanguageType language = LanguageType.English_USA) {
            string file = Path.Combine(Path.GetTempPath(), "House.rvt");
            // Elements get ids 1 to 5 in line order; the leading * marks Level 2 as temporarily
            // hidden, so the stub's IsTemporaryHideIsolateActive is true here.
            File.WriteAllLines(file, new[] { "OST_Levels Level 1", "*OST_Levels Level 2", "OST_Walls Wall", "OST_RvtLinks Site.rvt", "ImportInstance Survey.dwg" });
            Document document = new Document(file);
            document.ActiveView.Name = "3D";
            return new ExternalCommandData { Application = new UIApplication { ActiveUIDocument = new UIDocument { Document = document },
                Application = new Autodesk.Revit.ApplicationServices.Application { VersionNumber = version, Language = language } } };
        }

        Result Run(ExternalCommandData data) {
            string message = "";
            return new UploadAuge().Execute(data, ref message, new ElementSet());
        }

        [Fact]
        public void SendsCurrentView() {
            Assert.True(LoginServices.Login(Services.Email, Services.Password));
            ExternalCommandData data = House();
            Result result = Result.Failed;
            var messages = Services.Modal(() => result = Run(data));
            Assert.Equal(Result.Succeeded, result);
            Assert.StartsWith("Your project was successfully uploaded!", Assert.Single(messages));
            JObject request = services.LastRequest("new_model"), answer = services.LastAnswer("new_model");
            // With the file House.rvt and the view named 3D, the expected title is House-3D.
            Assert.Equal("House-3D", (string)request["model_title"]);
            Assert.True((bool)services.LastAnswer("files_uploaded")["success_feedback"]["success"]);
            string png = Path.Combine(Path.GetTempPath(), (string)request["thumb_filename"]);
            Assert.Equal(new FileInfo(png).Length, services.ObjectSize((string)answer["thumb_path"]));
            Assert.True(services.ObjectSize((string)answer["model_path"]) > 0);
            using (Bitmap thumbnail = new Bitmap(png)) {
                // A square is expected, although the stub's export at the default proportion of
                // 0.75 would make a 256-wide image 192 high.
                Assert.Equal(new Size(256, 256), thumbnail.Size);
            }
            Assert.Empty(data.Application.ActiveUIDocument.Document.ActiveView.HiddenElements);
            Assert.False(File.Exists(Path.ChangeExtension(png, "ifc")));

            // Nothing is sent for an unsaved document, a view that is not 3D, or Revit 2020 in
            // another language than English.
            int logged = services.ServerLog.Count;
            data = House();
            data.Application.ActiveUIDocument.Document.PathName = "";
            Assert.Equal(Result.Cancelled, Run(data));
            data = House();
            // This View has no Document, so the stub's visibility and hiding calls would throw on
            // it if made.
            data.Application.ActiveUIDocument.Document.ActiveView = new Autodesk.Revit.DB.View { ViewType = ViewType.FloorPlan };
            Assert.Equal(Result.Succeeded, Run(data));
            Assert.Equal(Result.Cancelled, Run(House("2020", LanguageType.Brazilian_Portuguese)));
            Assert.Equal(logged, services.ServerLog.Count);
        }
    }
}
