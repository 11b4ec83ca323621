// Stands in for Revit's API (Autodesk.Revit.DB): only the members that the add-in calls, on an
// in-memory document read from a small text file, one element a line: its category (a
// BuiltInCategory name, or ImportInstance) and its name, with a leading "*" for an element that a
// temporary hide/isolate hides.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB {
    public enum LanguageType { English_USA, English_GB, Brazilian_Portuguese, Spanish }

    public enum BuiltInCategory { OST_Levels, OST_RvtLinks, OST_Walls, OST_Floors, OST_Roofs, OST_Doors, OST_Windows }

    public enum ViewType { ThreeD, FloorPlan }

    public enum TemporaryViewMode { TemporaryHideIsolate }

    public enum IFCVersion { IFC2x3CV2 }

    public enum ZoomFitType { FitToPage }

    public enum ImageResolution { DPI_600 }

    public enum FitDirectionType { Horizontal }

    public enum ExportRange { CurrentView }

    public enum ImageFileType { PNG }

    /// <summary>
    /// Compares by reference in this stub, as it overrides no equality, unlike Revit's ElementId,
    /// which compares equal by value; lookups here match only the very object an element holds.
    /// </summary>
    public class ElementId {
        public int IntegerValue;
    }

    public class ElementSet { }

    public class CategorySet { }

    public class Element {
        public ElementId Id = new ElementId();
        public string Name;
        public BuiltInCategory? Category;
        public bool TemporarilyHidden;
    }

    public class ImportInstance : Element { }

    public class Color {
        public byte Red, Green, Blue;

        public Color(byte red, byte green, byte blue) {
            Red = red;
            Green = green;
            Blue = blue;
        }
    }

    public class ViewDisplayBackground {
        public Color SkyColor, HorizonColor, GroundColor;

        public static ViewDisplayBackground CreateGradient(Color skyColor, Color horizonColor, Color groundColor) {
            return new ViewDisplayBackground { SkyColor = skyColor, HorizonColor = horizonColor, GroundColor = groundColor };
        }
    }

    public class View : Element {
        public ViewType ViewType;
        /// <summary>Height over width of the view's image.</summary>
        public double Proportion = 0.75;
        public HashSet<ElementId> HiddenElements = new HashSet<ElementId>();
        public Document Document;

        /// <summary>
        /// True when any element of the document is marked hidden, for whichever view, while
        /// Revit's reports the temporary mode of this view only.
        /// </summary>
        public bool IsTemporaryHideIsolateActive() {
            return Document.Elements.Any(element => element.TemporarilyHidden);
        }

        /// <summary>
        /// Ignores the mode in this stub, unlike Revit, which checks the given mode.
        /// </summary>
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId id) {
            return !Document.Elements.First(element => element.Id == id).TemporarilyHidden;
        }

        public bool Shows(Element element) {
            return !element.TemporarilyHidden && !HiddenElements.Contains(element.Id);
        }

        /// <summary>Fails, like Revit's, for an element that the view does not show.</summary>
        public void HideElements(ICollection<ElementId> ids) {
            if (Document.Elements.Any(element => ids.Contains(element.Id) && !Shows(element))) {
                throw new ArgumentException("One or more of the elements cannot be hidden in the view.");
            }
            HiddenElements.UnionWith(ids);
        }

        public void UnhideElements(ICollection<ElementId> ids) {
            HiddenElements.ExceptWith(ids);
        }
    }

    public class View3D : View {
        ViewDisplayBackground background = ViewDisplayBackground.CreateGradient(new Color(200, 220, 240), new Color(240, 240, 240), new Color(160, 150, 140));

        public ViewDisplayBackground GetBackground() {
            return background;
        }

        public void SetBackground(ViewDisplayBackground background) {
            this.background = background;
        }
    }

    public class Document {
        public string PathName, Title;
        public View ActiveView;
        public List<Element> Elements = new List<Element>();

        public Document(string file) {
            PathName = Path.GetFullPath(file);
            Title = Path.GetFileName(file);
            foreach (string line in File.ReadAllLines(file).Where(line => line.Trim() != "")) {
                string[] parts = line.TrimStart('*').Split(new[] { ' ' }, 2);
                Element element = parts[0] == "ImportInstance" ? new ImportInstance() : new Element { Category = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), parts[0]) };
                element.Id.IntegerValue = Elements.Count + 1;
                element.Name = parts.Length > 1 ? parts[1] : "";
                element.TemporarilyHidden = line.StartsWith("*");
                Elements.Add(element);
            }
            ActiveView = new View3D { Name = "{3D}", ViewType = ViewType.ThreeD, Document = this };
        }

        /// <summary>
        /// Writes folder/name.ifc: a STEP header naming the schema, then a line per element that
        /// the filter view shows.
        /// </summary>
        public bool Export(string folder, string name, IFCExportOptions options) {
            if (!File.Exists(options.FamilyMappingFile)) {
                throw new FileNotFoundException("The family mapping file does not exist.", options.FamilyMappingFile);
            }
            View view = ActiveView.Id == options.FilterViewId ? ActiveView : null;
            List<string> lines = new List<string> { "ISO-10303-21;", "HEADER;", "FILE_NAME('" + name + ".ifc');", "FILE_SCHEMA(('" + options.FileVersion.ToString().Substring(0, 6).ToUpper() + "'));", "ENDSEC;", "DATA;" };
            foreach (Element element in Elements.Where(element => view == null || view.Shows(element))) {
                lines.Add("#" + element.Id.IntegerValue + "=IFCBUILDINGELEMENTPROXY('" + (element.Category?.ToString() ?? "ImportInstance") + "','" + element.Name + "');");
            }
            lines.AddRange(new[] { "ENDSEC;", "END-ISO-10303-21;" });
            File.WriteAllLines(Path.Combine(folder, name + ".ifc"), lines);
            return true;
        }

        /// <summary>
        /// Writes FilePath + ".png", PixelSize wide, as high as the view's proportion makes it,
        /// filled with the view's background colour.
        /// </summary>
        public void ExportImage(ImageExportOptions options) {
            Color sky = ((View3D)ActiveView).GetBackground().SkyColor;
            using (Bitmap image = new Bitmap(options.PixelSize, (int)(options.PixelSize * ActiveView.Proportion), PixelFormat.Format32bppArgb))
            using (Graphics graphics = Graphics.FromImage(image)) {
                graphics.Clear(System.Drawing.Color.FromArgb(sky.Red, sky.Green, sky.Blue));
                image.Save(options.FilePath + ".png", ImageFormat.Png);
            }
        }
    }

    public class FilteredElementCollector {
        IEnumerable<Element> elements;

        /// <summary>
        /// Takes every element of the document, dropping only ids the view hid when viewId is the
        /// active view's, while Revit's view collector keeps just the elements visible in that
        /// view.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId) {
            elements = document.Elements.Where(element => document.ActiveView.Id != viewId || !document.ActiveView.HiddenElements.Contains(element.Id));
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category) {
            elements = elements.Where(element => element.Category == category);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        /// <summary>
        /// Filters nothing in this stub; Revit's drops element types.
        /// </summary>
        public FilteredElementCollector WhereElementIsNotElementType() {
            return this;
        }

        public ICollection<ElementId> ToElementIds() {
            return elements.Select(element => element.Id).ToList();
        }
    }

    /// <summary>
    /// Every member is empty: Revit rejects document changes outside a started transaction and
    /// RollBack undoes them, while here changes stay whatever is called.
    /// </summary>
    public class Transaction : IDisposable {
        public Transaction(Document document) { }

        public void Start(string name) { }

        public void Commit() { }

        public void RollBack() { }

        public void Dispose() { }
    }

    public class IFCExportOptions {
        public IFCVersion FileVersion;
        public bool WallAndColumnSplitting, ExportBaseQuantities;
        public ElementId FilterViewId;
        public string FamilyMappingFile;
        public Dictionary<string, string> Options = new Dictionary<string, string>();

        public void AddOption(string name, string value) {
            Options[name] = value;
        }
    }

    public class ImageExportOptions {
        public ZoomFitType ZoomType;
        public int PixelSize;
        public ImageResolution ImageResolution;
        public FitDirectionType FitDirection;
        public ExportRange ExportRange;
        public ImageFileType HLRandWFViewsFileType, ShadowViewsFileType;
        public string FilePath;
    }
}
