/*
 * Builds the plugin's Revit ribbon: one tab with Login, Upload and About panels, each holding a
 * single large push button that Revit binds, by full class name, to a command in this same
 * assembly. CreateRibbon creates the tab before its panels, all through App.application. The
 * static userName is shared state: pbUploadAugeAvailability reads it to enable or grey out the
 * upload button. ChangeRibbonButtonText lets other code relabel a button later by looking up its
 * tab, panel and item names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Autodesk.Revit.UI;
using System.Windows.Media.Imaging;

namespace Fendelor.Plugin.RevitPlugin.Application
{
    class Ribbon
    {
        /// <summary>
        /// Tab name used when creating the tab and each panel; ChangeRibbonButtonText gets the tab
        /// name as a parameter instead, so callers must pass this same text.
        /// </summary>
        private static string tabName = "Fendelor";
        /// <summary>
        /// Null until set elsewhere; any non-null value makes the upload button available.
        /// </summary>
        public static string userName = null;
        public static string currentProject = null;
        #region Public Method

        /// <summary>
        /// Method to create the ribbom with buttons
        /// </summary>
        public static void CreateRibbon()
        {
            // Tab must exist before panels are added to it; panel order here sets their order on
            // the tab.
            App.application.CreateRibbonTab(tabName);
            CreatePanelLogin();
            CreatePanelUpload();
            CreatePanelSobre();
        }

        public static void CreatePanelLogin()
        {
            // The DLL path tells Revit which assembly holds the command class named in the button
            // data.
            string thisAssembly = Assembly.GetExecutingAssembly().Location;
            RibbonPanel painel = App.application.CreateRibbonPanel(tabName, "Login");
            // "LoginButton" is the item name ChangeRibbonButtonText searches for after login.
            PushButtonData pbLogin = new PushButtonData("LoginButton", "Login", thisAssembly, "Fendelor.Plugin.RevitPlugin.Commands.Login");
            pbLogin.ToolTip = "Login/Logout on Fendelor server";
            ContextualHelp ch = new ContextualHelp(ContextualHelpType.Url, "https://fendelor.example/");
            pbLogin.SetContextualHelp(ch);
            // Pack URI loads the icon from resources compiled into this assembly, so the image
            // must exist at that path in the build.
            BitmapImage pbLoginImage = new BitmapImage(new Uri(@"pack://application:,,,/Fendelor.Plugin.RevitPlugin;component/Resources/Icons/login.png"));
            pbLogin.LargeImage = pbLoginImage;
            painel.AddItem(pbLogin);

        }

        public static void CreatePanelUpload()
        {
            string thisAssembly = Assembly.GetExecutingAssembly().Location;
            RibbonPanel painel = App.application.CreateRibbonPanel(tabName, "Upload");
            // The line break splits the label over two lines on the large button.
            PushButtonData pbUploadAuge = new PushButtonData("UploadAugeButton", "Send" + Environment.NewLine + "current view", thisAssembly, "Fendelor.Plugin.RevitPlugin.Commands.UploadAuge");
            pbUploadAuge.ToolTip = "Send current view to Fendelor server";
            BitmapImage pbUploadAugeImage = new BitmapImage(new Uri(@"pack://application:,,,/Fendelor.Plugin.RevitPlugin;component/Resources/Icons/upload.png"));
            pbUploadAuge.LargeImage = pbUploadAugeImage;
            // Class name must match pbUploadAugeAvailability's full name, or Revit cannot find the
            // availability check.
            pbUploadAuge.AvailabilityClassName = "Fendelor.Plugin.RevitPlugin.Application.pbUploadAugeAvailability";
            ContextualHelp ch = new ContextualHelp(ContextualHelpType.Url, "https://fendelor.example/");
            pbUploadAuge.SetContextualHelp(ch);
            painel.AddItem(pbUploadAuge);
        }

        public static void CreatePanelSobre()
        {
            string thisAssembly = Assembly.GetExecutingAssembly().Location;
            RibbonPanel painel = App.application.CreateRibbonPanel(tabName, "About");
            PushButtonData pbSobreAuge = new PushButtonData("SobreFendelorButton", "Fendelor", thisAssembly, "Fendelor.Plugin.RevitPlugin.Commands.SobreAuge");
            pbSobreAuge.ToolTip = "More about the Fendelor app";
            BitmapImage pbSobreAugeImage = new BitmapImage(new Uri(@"pack://application:,,,/Fendelor.Plugin.RevitPlugin;component/Resources/Icons/augeIcon.png"));
            pbSobreAuge.LargeImage = pbSobreAugeImage;
            ContextualHelp ch = new ContextualHelp(ContextualHelpType.Url, "https://fendelor.example/");
            pbSobreAuge.SetContextualHelp(ch);
            painel.AddItem(pbSobreAuge);
        }

        /// <summary>
        /// Updates the label of every matching item in matching panels; a failed text change is
        /// ignored silently.
        /// </summary>
        public static void ChangeRibbonButtonText(string RibbonTabName, string RibbonPanelName, string RibbonItemName, string RibbonItemNewText)
        {
            // Panel and item names are compared exactly, so different casing finds nothing; with
            // no match nothing changes, and duplicate matches are all relabelled.
            IList<RibbonPanel> listPanels = App.application.GetRibbonPanels(RibbonTabName);
            foreach (RibbonPanel panel in listPanels)
            {
                if (panel.Name == RibbonPanelName)
                {
                    IList<RibbonItem> ribbonList = panel.GetItems();
                    foreach (RibbonItem ribbonItem in ribbonList)
                    {
                        if (ribbonItem.Name == RibbonItemName)
                        {
                            try
                            {
                                ribbonItem.ItemText = RibbonItemNewText;
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Enables upload only once a user name is stored after login.
    /// </summary>
    public class pbUploadAugeAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, Autodesk.Revit.DB.CategorySet selectedCategories)
        {
            // Revit calls this to decide whether the button is enabled, so the button state
            // follows userName without any explicit refresh call.
            if(Ribbon.userName == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
