using System.Windows.Forms;
using Fendelor.Plugin.Services;
using Xunit;

namespace Fendelor.Tests {
    [Collection("Services")]
    public class LoginDialogTests {
        static Control Find(Form form, string name) {
            return form.Controls.Find(name, true)[0];
        }

        static void Fill(Form form, string password) {
            Find(form, "email").Text = Services.Email;
            Find(form, "password").Text = password;
            ((Button)Find(form, "Login")).PerformClick();
        }

        [Fact]
        public void LogsInAndOut() {
            LoginServices.LogOff();
            string shown = null, nameAfterWrong = "";
            Services.Modal(() => new Fendelor.Plugin.Views.Login("Revit", null, null).ShowDialog(),
                form => Fill(form, "wrong"),
                form => {
                    shown = Find(form, "message").Text;
                    nameAfterWrong = LoginServices.GetCurrentUserName();
                    Fill(form, Services.Password);
                });
            Assert.Equal("Wrong email or password.", shown);
            Assert.Null(nameAfterWrong);
            Assert.Equal(Services.UserName, LoginServices.GetCurrentUserName());

            Services.Modal(() => new Fendelor.Plugin.Views.Login("Revit", null, null).ShowDialog(),
                form => ((Button)Find(form, "Logout")).PerformClick());
            Assert.Null(LoginServices.GetCurrentUserName());
            Assert.False(LoginServices.HasToken());
        }
    }
}
