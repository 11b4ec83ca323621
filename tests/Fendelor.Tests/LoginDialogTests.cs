/*
 * Runs the Login command twice against the shared Services fixture: first a wrong then the right
 * password, then a logout. Each run goes through Services.Modal, which hands each open dialog the
 * next step on a timer tick. Upload-command availability is checked after each run.
 */
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Fendelor.Plugin.RevitPlugin.Application;
using Fendelor.Plugin.Services;
using Xunit;

namespace Fendelor.Tests {
    [Collection("Services")]
    public class LoginDialogTests {
        static Control Find(Form form, string name) {
            // Searches child controls recursively and takes the first match, so a missing name
            // throws IndexOutOfRangeException rather than returning null.
            return form.Controls.Find(name, true)[0];
        }

        static void Fill(Form form, string password) {
            Find(form, "email").Text = Services.Email;
            Find(form, "password").Text = password;
            ((Button)Find(form, "Login")).PerformClick();
        }

        static void RunLogin(ExternalCommandData data) {
            string message = "";
            new Fendelor.Plugin.RevitPlugin.Commands.Login().Execute(data, ref message, new ElementSet());
        }

        [Fact]
        public void LogsInAndOutThroughLoginCommand() {
            // Clears any login left by earlier tests in the collection.
            LoginServices.LogOff();
            ExternalCommandData data = AddInTests.House();
            string shown = null, nameAfterWrong = "";
            // The second step runs on a later tick than the wrong attempt, so it sees the error
            // text and no current user before retrying.
            Services.Modal(() => RunLogin(data),
                form => Fill(form, "wrong"),
                form => {
                    shown = Find(form, "message").Text;
                    nameAfterWrong = LoginServices.GetCurrentUserName();
                    Fill(form, Services.Password);
                });
            Assert.Equal("Wrong email or password.", shown);
            Assert.Null(nameAfterWrong);
            Assert.Equal(Services.UserName, LoginServices.GetCurrentUserName());
            Assert.True(new pbUploadAugeAvailability().IsCommandAvailable(data.Application, new CategorySet()));

            // The only step clicks Logout on the dialog this run opens.
            Services.Modal(() => RunLogin(data),
                form => ((Button)Find(form, "Logout")).PerformClick());
            Assert.Null(LoginServices.GetCurrentUserName());
            Assert.False(LoginServices.HasToken());
            Assert.False(new pbUploadAugeAvailability().IsCommandAvailable(data.Application, new CategorySet()));
        }
    }
}
