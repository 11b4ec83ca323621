/*
 * Ribbon command that opens the product web page in the default browser and reports success
 * without touching the document.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


namespace Fendelor.Plugin.RevitPlugin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class SobreAuge : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Process.Start("https://fendelor.example/");
            return Result.Succeeded;
        }
    }
}
