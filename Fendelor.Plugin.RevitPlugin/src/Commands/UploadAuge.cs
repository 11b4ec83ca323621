/*
 * Exports the active 3D view of a saved Revit document as an IFC model plus a 256x256 PNG
 * thumbnail in the temp folder, then gets a model entry from ModelServices and uploads both files
 * with it. Execute rejects unsaved documents, non-English Revit 2020 sessions and non-3D views
 * before writing anything. For the thumbnail it hides visible levels, links and imported instances
 * and whitens the background, calls exportarThumbnail, and restores the view in a second
 * transaction even when the thumbnail fails. The IFC export runs in a transaction that is rolled
 * back afterwards. The IFC and PNG share one timestamp-based base name.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Fendelor.Plugin.Services;
using Fendelor.Plugin.RevitPlugin;

using View = Autodesk.Revit.DB.View;
using Color = Autodesk.Revit.DB.Color;

namespace Fendelor.Plugin.RevitPlugin.Commands
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class UploadAuge : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var app = uiapp.Application;
            var doc = uidoc.Document;
            var rvtVer = uiapp.Application.VersionNumber;

            // Check if the document has been saved
            if (doc.PathName == "")
            {
                // An empty PathName means the document has never been saved, and the command stops
                // before any file is written.
                TaskDialog.Show("Revit", "Attention: Save the file before exporting");
                return Result.Cancelled;
            }

            // Export
            string tempPath = Path.GetTempPath();
            var view = doc.ActiveView;
            string viewName = view.Name;
            
            // Builds the display name sent to the service: title House.rvt with view 3D View 1
            // gives House-3D View 1, and a title without .rvt is used whole.
            string fileName =
                doc.Title.EndsWith(".rvt")
                    ?
                doc.Title.Substring(0, doc.Title.Length - 4) + "-" + viewName
                    :
                doc.Title + "-" + viewName;

            // The IFC and PNG files share this base name; fileName is only passed to the service
            // as the model's display name.
            string ifcFileNameWithoutExtension = "RVT" + Utilities.GetTimestamp(DateTime.Now);
            string ifcFileName = ifcFileNameWithoutExtension + ".ifc";
            
            // GetTempPath returns a path ending in a directory separator, so plain concatenation
            // yields a full file path.
            string ifcFilePath = tempPath + ifcFileName;
            // pngFilePath has no extension because the image export adds one; pngFileName is the
            // .png path that the upload reads.
            string pngFilePath = tempPath + ifcFileNameWithoutExtension;
            string pngFileName = pngFilePath + ".png";

            // The language check applies only when Revit reports version 2020; other versions go
            // straight to the view check.
            if (rvtVer == "2020")
            {
                if (app.Language != LanguageType.English_USA &&
                    app.Language != LanguageType.English_GB)
                {
                    TaskDialog newDialog = new TaskDialog("Error");
                    newDialog.Title = "Error.";
                    newDialog.MainContent = "Please change your Revit Language to English, there is a known bug in IFC export in other languages.";
                    newDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "For more info, click here!");

                    TaskDialogResult tResult = newDialog.Show();

                    // Either way the command is cancelled; the link only opens a browser search
                    // with instructions.
                    if (TaskDialogResult.CommandLink1 == tResult)
                    {
                        Process.Start("https://www.youtube.com/results?search_query=how+to+change+revit+language+to+english");
                    }

                    return Result.Cancelled;
                }
            }
            // The export and the upload run only for 3D views; any other view type just shows a
            // message and still returns Succeeded.
            if (view.ViewType == ViewType.ThreeD)
            {
                // FilterViewId limits the export to the active view; the AddOption calls below
                // pass further exporter settings as name/value strings.
                var options =
                    new IFCExportOptions
                    {
                        FileVersion = IFCVersion.IFC2x3CV2,
                        WallAndColumnSplitting = true,
                        ExportBaseQuantities = true,
                        FilterViewId = view.Id
                    };

                options.AddOption("IFCVersion", "IFC 2x3 Coordination View 2.0");
                options.AddOption("ExportInternalRevitPropertySets", "true");
                options.AddOption("ExportAnnotations ", "true");
                options.AddOption("SpaceBoundaries ", "0");
                options.AddOption("VisibleElementsOfCurrentView ", "true");
                options.AddOption("Use2DRoomBoundaryForVolume ", "true");
                options.AddOption("UseFamilyAndTypeNameForReference ", "true");
                options.AddOption("ExportInternalRevitPropertySets ", "true");
                options.AddOption("ExportIFCCommonPropertySets", "true");
                options.AddOption("Exportuserdefinedpropertysets", "true");
                options.AddOption("Export2DElements", "false");
                options.AddOption("ExportPartsAsBuildingElements", "false");
                options.AddOption("ExportBoundingBox", "false");
                options.AddOption("ExportSolidModelRep", "true");
                options.AddOption("ExportSchedulesAsPsets", "false");
                options.AddOption("ExportLinkedFiles", "false");
                options.AddOption("IncludeSiteElevation", "true");
                options.AddOption("UseActiveViewGeometry", "false");
                options.AddOption("ExportSpecificSchedules", "false");
                options.AddOption("TessellationLevelOfDetail", "0.5");
                options.AddOption("StoreIFCGUID", "true");
                options.AddOption("ExportRoomsInView", "false");

                //--TRANSLATIONS--
                // Actual folder for the assembly
                string pathAssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                
                // Compares the enum name as text: Brazilian Portuguese and Spanish get their own
                // family mapping file, and every other language falls back to the English one, all
                // read from Resources beside the add-in assembly.
                if (app.Language.ToString() == "Brazilian_Portuguese")
                {
                    options.FamilyMappingFile = pathAssemblyLocation + @"\Resources\IFCexportLayers\exportlayers-ifc-IAI-PTB.txt";
                }
                else if (app.Language.ToString() == "Spanish")
                {
                    options.FamilyMappingFile = pathAssemblyLocation + @"\Resources\IFCexportLayers\exportlayers-ifc-IAI-ESP.txt";
                }
                else
                {
                    options.FamilyMappingFile = pathAssemblyLocation + @"\Resources\IFCexportLayers\exportlayers-ifc-IAI-ENU.txt";
                }

                //-------
                using (Transaction transaction = new Transaction(doc))
                {
                    try
                    {
                        transaction.Start("Adjusting thumbnail");

                        View activeView = doc.ActiveView;
                        // A collector built with a view id returns only elements visible in that
                        // view, so only the levels, links and imports currently shown are gathered
                        // for hiding.
                        ICollection<ElementId> levelElementIds = new FilteredElementCollector(doc, activeView.Id)
                                .OfCategory(BuiltInCategory.OST_Levels)
                                .WhereElementIsNotElementType()
                                .ToElementIds();

                        ICollection<ElementId> revitLinkElementIds = new FilteredElementCollector(doc, activeView.Id)
                            .OfCategory(BuiltInCategory.OST_RvtLinks)
                            .WhereElementIsNotElementType()
                            .ToElementIds();

                        ICollection<ElementId> importInstanceIds = new FilteredElementCollector(doc, activeView.Id)
                            .OfClass(typeof(ImportInstance))
                            .ToElementIds();

                        // The three id sets are merged into one list that is used both to hide now
                        // and to unhide later, so the restore step touches exactly the same
                        // elements.
                        IList<ElementId> elementsIdsToHide = revitLinkElementIds.Concat(importInstanceIds).ToList();
                        elementsIdsToHide = levelElementIds.Concat(elementsIdsToHide).ToList();
                        // While a temporary hide/isolate is active, keep only the elements
                        // still visible in it, so that hiding them does not fail.
                        if (activeView.IsTemporaryHideIsolateActive())
                        {
                            foreach (ElementId id in elementsIdsToHide.ToList())
                            {
                                if (!activeView.IsElementVisibleInTemporaryViewMode
                                        (TemporaryViewMode.TemporaryHideIsolate, id))
                                {
                                    elementsIdsToHide.Remove(id);
                                }
                            }
                        }

                        // Only hide when there is something left to hide.
                        if (elementsIdsToHide.Count > 0)
                        {
                            activeView.HideElements(elementsIdsToHide);
                        }



                        // The cast holds because this branch is entered only when the view type is
                        // ThreeD.
                        View3D view3D = (View3D)activeView;
                        // The current background is kept in vdb so the restore transaction can put
                        // it back.
                        ViewDisplayBackground vdb = view3D.GetBackground();
                        Color white = new Color(255, 255, 255);
                        // A gradient whose three colors are all white gives a plain white backdrop
                        // for the thumbnail.
                        view3D.SetBackground(ViewDisplayBackground.CreateGradient(white, white, white));

                        // Committed before the image export so the rendered thumbnail reflects the
                        // hidden elements and the white background.
                        transaction.Commit();
                        try
                        {
                            exportarThumbnail(view, pngFilePath, doc);
                        }
                        finally
                        {
                            // Second transaction undoes the hiding and background change using the
                            // same id list, also when the thumbnail fails.
                            transaction.Start("Restoring View");

                            if (elementsIdsToHide.Count > 0)
                            {
                                view3D.UnhideElements(elementsIdsToHide);
                            }
                            view3D.SetBackground(vdb);

                            transaction.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors while preparing the view, exporting the thumbnail or restoring
                        // the view end the command before any IFC export or upload.
                        TaskDialog.Show("Fendelor", "An error occurred while exporting:\n" + ex.Message);
                        return Result.Cancelled;
                    }

                    // The IFC export runs inside an open transaction that is rolled back
                    // afterwards, so any changes it makes to the model are discarded.
                    transaction.Start("Transaction Name");
                    try
                    {
                        doc.Export(tempPath, ifcFileNameWithoutExtension, options);
                    }
                    catch (Exception ex)
                    {
                        // An export failure cancels the command, so nothing is uploaded.
                        TaskDialog.Show("Fendelor", "An error occurred while exporting:\n" + ex.Message);
                        return Result.Cancelled;
                    }

                    transaction.RollBack();
                }
                        
                    // Upload
                    try
                    {
                        string languageInString = Convert.ToString(app.Language);

                    // GetModelId receives only the file names, not their paths, along with the
                    // display name and host details; its result then goes to UploadFilesS3
                    // together with the full temp paths of both files.
                    var model = ModelServices.GetModelId(
                        modelFilename: ifcFileName,
                        thumbFilename: Path.GetFileName(pngFileName),
                        modelName: fileName,
                        appName: "Revit",
                        appVersion: rvtVer,
                        appLanguage: languageInString);

                    ModelServices
                        .UploadFilesS3(
                            modelBucketAccess: model,
                            IFCcompleteFilePath: ifcFilePath,
                            imgCompleteFilePath: pngFileName);

                        // Reached only when both service calls return without throwing; the IFC
                        // path is then passed for deletion.
                        Utilities.DeleteFiles(ifcFilePath);
                    }
                        catch (Exception ex)
                        {
                            // Upload errors are reported in a message box, and Execute still
                            // returns Succeeded afterwards.
                            MessageBox.Show(string.Format("Error uploading file: {0}", ex.Message));
                        }
                    
                 
            }
            else
            {
                TaskDialog.Show("Revit", "Select a 3D view");
            }                            

            return Result.Succeeded;
        }

        /// <summary>
        /// Renders the current view of doc to a PNG named after filepath, which the caller passes
        /// without an extension, then reloads that file and overwrites it with a 256x256 version
        /// padded with white.
        /// </summary>
        public static void exportarThumbnail(View activeView, string filepath, Document doc)
        {
            ImageExportOptions opt = new ImageExportOptions();

            // Set export options
            opt.ZoomType = ZoomFitType.FitToPage;
            // PixelSize 256 with a horizontal fit direction sizes the image by its width, so its
            // height follows the view's aspect ratio.
            opt.PixelSize = 256;
            opt.ImageResolution = ImageResolution.DPI_600;
            opt.FitDirection = FitDirectionType.Horizontal;
            opt.ExportRange = ExportRange.CurrentView;
            opt.HLRandWFViewsFileType = ImageFileType.PNG;
            opt.FilePath = filepath;
            opt.ShadowViewsFileType = ImageFileType.PNG;

            // Export image
            doc.ExportImage(opt);

            // ExportImage adds the extension itself, so the path is switched to .png before the
            // file is read back.
            filepath = Path.ChangeExtension(filepath, "png");

            Bitmap resizedImage = null;
            
            using (Bitmap image = new Bitmap(filepath))
            {
                // The target canvas is always 256x256 and keeps the pixel format of the exported
                // image.
                resizedImage = new Bitmap(256, 256, image.PixelFormat);

                // Shorter images are centered vertically at their original size: a height of 144
                // gives heightPos (256 - 144) / 2 = 56, leaving white bands of 56 pixels above and
                // below.
                if (image.Height < 256)
                {
                    int heightPos = (256 - image.Height) / 2;

                    Graphics graph = Graphics.FromImage(resizedImage);
                    graph.Clear(System.Drawing.Color.White);
                    graph.DrawImage(image, 0, heightPos, image.Width, image.Height);
                    graph.Dispose();
                }
                else
                {
                    // Taller images are scaled to a height of 256 and centered horizontally: a
                    // 256x400 image gives percent 0.64, width 163 after truncation and widthProp
                    // (256 - 163) / 2 = 46.
                    float percent = (256 / (float)image.Height);

                    int width = (int)(image.Width * percent);
                    int widthProp = (256 - width) / 2;

                    Bitmap resizedImage2 = new Bitmap(image, new Size(width, 256));

                    Graphics graph = Graphics.FromImage(resizedImage);
                    graph.Clear(System.Drawing.Color.White);
                    graph.DrawImage(resizedImage2, widthProp, 0, resizedImage2.Width, resizedImage2.Height);
                    graph.Dispose();
                    resizedImage2.Dispose();
                }
            }
            // Saving happens after the using block because a Bitmap loaded from a file keeps that
            // file locked until it is disposed, and the save overwrites the same path.
            resizedImage.Save(filepath);
            resizedImage.Dispose();
        }
    }
}
