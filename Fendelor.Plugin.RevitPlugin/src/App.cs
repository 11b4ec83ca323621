/*
 * Registers the add-in with Revit: on startup it fills in the shared service settings, keeps the
 * host application object in a static field and builds the ribbon, while shutdown does nothing and
 * reports success.
 */
using Autodesk.Revit.UI;

using Fendelor.Plugin;
using Fendelor.Plugin.Services;
using Fendelor.Plugin.RevitPlugin.Application;

namespace Fendelor.Plugin.RevitPlugin
{
    class App : IExternalApplication
    {
        #region Public Properties
        public static UIControlledApplication application;
        #endregion

        #region Public Methods
        public Result OnStartup(UIControlledApplication a)
        {
            // Set parameters to Service
            SettingsServices.partner_token = "YOUR_PARTNER_TOKEN";
            SettingsServices.plugin_version = "1.1";

            // Assigned before the ribbon is created, so the static field is already set while
            // CreateRibbon runs.
            application = a;
            Ribbon.CreateRibbon();

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication a)
        {
            return Result.Succeeded;
        }
        #endregion
    }
}
