// Stands in for Revit, the host program, which is not on these machines: it does Revit's part for
// one add-in and no more. It reads the add-in manifest, loads the add-in and calls its
// OnStartup, opens a document (see DB.cs), runs each command named as a click of its button does,
// prints each Result or the exception it threw, and calls OnShutdown at the end.
// Usage: Revit.exe <add-in manifest> <document file> [--unsaved] [--view NAME] [--view-type TYPE]
//        [--proportion HEIGHT/WIDTH] [--version NUMBER] [--language LANGUAGE] <command class name>...
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Revit {
    public static class Program {
        static void Main(string[] args) {
            UIControlledApplication controlled = new UIControlledApplication();
            IExternalApplication addIn = StartAddIn(args[0], controlled);
            Document document = new Document(args[1]);
            ApplicationServices.Application application = new ApplicationServices.Application();
            int i = 2;
            for (; i < args.Length && args[i].StartsWith("--"); i++) {
                switch (args[i]) {
                    case "--unsaved": document.PathName = ""; break;
                    case "--view": document.ActiveView.Name = args[++i]; break;
                    case "--view-type": document.ActiveView = new View { Name = document.ActiveView.Name, ViewType = (ViewType)Enum.Parse(typeof(ViewType), args[++i]), Document = document }; break;
                    case "--proportion": document.ActiveView.Proportion = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--version": application.VersionNumber = args[++i]; break;
                    case "--language": application.Language = (LanguageType)Enum.Parse(typeof(LanguageType), args[++i]); break;
                }
            }
            ExternalCommandData data = new ExternalCommandData { Application = new UIApplication { Application = application, ActiveUIDocument = new UIDocument { Document = document } } };
            for (; i < args.Length; i++) {
                string message = "";
                IExternalCommand command = (IExternalCommand)Activator.CreateInstance(addIn.GetType().Assembly.GetType(args[i], true));
                try {
                    Result result = command.Execute(data, ref message, new ElementSet());
                    Console.WriteLine(args[i] + ": " + result + (message == "" ? "" : " (" + message + ")"));
                } catch (Exception e) {
                    // Revit reports a command that throws, and goes on.
                    Console.WriteLine(args[i] + " threw an exception: " + e.Message);
                }
            }
            addIn.OnShutdown(controlled);
        }

        /// <summary>
        /// Loads the add-in that the manifest names and calls its OnStartup; a failure there is
        /// reported, as Revit reports a failed add-in, and the host goes on.
        /// </summary>
        public static IExternalApplication StartAddIn(string manifest, UIControlledApplication controlled) {
            XElement addInElement = XDocument.Load(manifest).Root.Element("AddIn");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), (string)addInElement.Element("Assembly")));
            IExternalApplication addIn = (IExternalApplication)Activator.CreateInstance(assembly.GetType((string)addInElement.Element("FullClassName"), true));
            try {
                Console.WriteLine("OnStartup: " + addIn.OnStartup(controlled));
            } catch (Exception e) {
                Console.WriteLine("The add-in " + (string)addInElement.Element("Name") + " failed to start: " + e);
            }
            return addIn;
        }
    }
}
