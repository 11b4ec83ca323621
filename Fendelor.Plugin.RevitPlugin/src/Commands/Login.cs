/*
 * Ribbon command that shows the login dialog modally and, once it closes, shows the signed-in user
 * on the ribbon login button and stores that name in the shared Ribbon.userName field.
 */
using System.Windows.Forms;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using Fendelor.Plugin.Views;
using Fendelor.Plugin.Services;
using Fendelor.Plugin.RevitPlugin.Application;

namespace Fendelor.Plugin.RevitPlugin.Commands
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class Login : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Fendelor.Plugin.Views.Login login = new Fendelor.Plugin.Views.Login("Revit", null, null);
            login.ShowDialog();

            var username = LoginServices.GetCurrentUserName();
            // A null user name puts the label Login back on the button, while userName still
            // receives the null itself.
            var loginName = username == null ? "Login" : username;

            Fendelor.Plugin.RevitPlugin.Application.Ribbon.ChangeRibbonButtonText("Fendelor", "Login", "LoginButton", loginName);
            Fendelor.Plugin.RevitPlugin.Application.Ribbon.userName = username;

            return Result.Succeeded;
        }
    }
}
