// Stands in for Revit's API (Autodesk.Revit.UI, ApplicationServices, Attributes): only the members
// that the add-in calls, with plain behaviour, so that the add-in runs without Revit.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes {
    public enum TransactionMode { Manual }

    public class TransactionAttribute : Attribute {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.ApplicationServices {
    public class Application {
        public string VersionNumber = "2023";
        public LanguageType Language = LanguageType.English_USA;
    }
}

namespace Autodesk.Revit.UI {
    public enum Result { Succeeded, Cancelled, Failed }

    public interface IExternalApplication {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class UIControlledApplication {
        Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName) {
            tabs.Add(tabName, new List<RibbonPanel>());
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) {
            RibbonPanel panel = new RibbonPanel { Name = panelName };
            tabs[tabName].Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) {
            return tabs[tabName];
        }
    }

    public class RibbonPanel {
        public string Name;
        List<RibbonItem> items = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData data) {
            RibbonItem item = new RibbonItem { Name = data.Name, ItemText = data.Text };
            items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() {
            return items;
        }
    }

    public class RibbonItem {
        public string Name, ItemText;
    }

    public class RibbonItemData {
        public string Name, Text;
    }

    public class PushButtonData : RibbonItemData {
        /// <summary>
        /// AvailabilityClassName is only stored here; Revit asks that class's IsCommandAvailable
        /// whether to enable the button.
        /// </summary>
        public string ToolTip, AvailabilityClassName;
        public object LargeImage;

        /// <summary>
        /// The assembly and class names are dropped, while Revit uses them to find the command a
        /// click runs.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) {
            Name = name;
            Text = text;
        }

        /// <summary>
        /// Does nothing here; Revit attaches the help to the button.
        /// </summary>
        public void SetContextualHelp(ContextualHelp contextualHelp) { }
    }

    public enum ContextualHelpType { Url }

    public class ContextualHelp {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { }
    }

    public class ExternalCommandData {
        public UIApplication Application;
    }

    public class UIApplication {
        public UIDocument ActiveUIDocument;
        public ApplicationServices.Application Application;
    }

    public class UIDocument {
        public Document Document;
    }

    public enum TaskDialogCommandLinkId { CommandLink1 }

    public enum TaskDialogResult { Close, CommandLink1 }

    /// <summary>
    /// Shows its title, text and command links on the console; the user answers there with a
    /// link's number, or an empty line for Close.
    /// </summary>
    public class TaskDialog {
        public string Title, MainContent;
        List<string> links = new List<string>();

        public TaskDialog(string title) {
            Title = title;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) {
            return new TaskDialog(title) { MainContent = mainInstruction }.Show();
        }

        public void AddCommandLink(TaskDialogCommandLinkId id, string text) {
            links.Add(text);
        }

        public TaskDialogResult Show() {
            Console.WriteLine("[" + Title + "] " + MainContent);
            for (int i = 0; i < links.Count; i++) {
                Console.WriteLine("  " + (i + 1) + ": " + links[i]);
            }
            if (links.Count == 0) {
                return TaskDialogResult.Close;
            }
            return Console.ReadLine() == "1" ? TaskDialogResult.CommandLink1 : TaskDialogResult.Close;
        }
    }
}
