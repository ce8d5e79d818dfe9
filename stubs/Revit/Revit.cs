// A plain stand-in of the Revit API, not Revit: only the members the ZendeZo plug-in calls. A document
// holds its elements (a level, a floor plan on it, basic wall types of 100, 200 and 300 mm, a curtain
// wall type, one door and one window symbol); it changes only inside a started transaction, and a
// transaction disposed uncommitted removes what it added. Dialogs and point picks use the console.
using System.Collections;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ZendeZo.Tests")]

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : Exception
    {
        public OperationCanceledException(string message) : base(message) { }
    }

    public class InvalidOperationException : Exception
    {
        public InvalidOperationException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly DB.Document doc;

        internal Document(DB.Document doc) => this.doc = doc;

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new Exceptions.InvalidOperationException("The family symbol is not active.");
            var sill = symbol.Category == BuiltInCategory.OST_Windows ? new Parameter() : null;
            return doc.Add(new FamilyInstance { Symbol = symbol, Host = host, Point = location, Sill = sill });
        }

        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd) => doc.Add(new Opening { Host = wall, Start = pntStart, End = pntEnd });
    }
}

namespace Autodesk.Revit.DB
{
    public enum DisplayUnit { METRIC, IMPERIAL }

    public enum BuiltInCategory { INVALID, OST_Doors, OST_Windows }

    public enum BuiltInParameter { INSTANCE_SILL_HEIGHT_PARAM }

    public enum WallKind { Basic, Curtain }

    public enum ImportUnit { Default, Meter }

    public enum ImportPlacement { Origin }

    public enum ImportColorMode { BlackAndWhite }

    public class DWGImportOptions
    {
        public ImportUnit Unit { get; set; }
        public ImportPlacement Placement { get; set; }
        public bool ThisViewOnly { get; set; }
        public ImportColorMode ColorMode { get; set; }
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) => (X, Y, Z) = (x, y, z);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get; } = new(0, 0, 0);

        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double f) => new(a.X * f, a.Y * f, a.Z * f);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ other) => (this - other).GetLength();
        public XYZ Normalize() => this * (1 / GetLength());

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})", X, Y, Z);
    }

    public class ElementId
    {
        public ElementId(int value) => IntegerValue = value;

        public int IntegerValue { get; }
    }

    public class ElementSet { }

    public abstract class Element
    {
        internal string Name = "";
        internal BuiltInCategory Category;

        public ElementId Id { get; internal set; } = new(-1);

        internal virtual string Describe() => GetType().Name + " " + Name;
    }

    public class Level : Element { }

    public class View : Element { }

    public class ViewPlan : View
    {
        public Level GenLevel { get; internal set; } = null!;
    }

    public class WallType : Element
    {
        public WallKind Kind { get; internal set; }
        public double Width { get; internal set; }
    }

    public class FamilySymbol : Element
    {
        internal Document Document = null!;

        public bool IsActive { get; private set; }

        public void Activate()
        {
            Document.Changing();
            IsActive = true;
        }
    }

    public class Parameter
    {
        internal double Value;

        /// <summary>
        /// Set changes the value with no open transaction and always reports true, while Revit
        /// throws when a parameter is changed outside a transaction or is read-only.
        /// </summary>
        public bool Set(double value)
        {
            Value = value;
            return true;
        }
    }

    public class FamilyInstance : Element
    {
        internal FamilySymbol Symbol = null!;
        internal Element Host = null!;
        internal XYZ Point = XYZ.Zero;
        internal Parameter? Sill;

        public Parameter? get_Parameter(BuiltInParameter parameter) => parameter == BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM ? Sill : null;

        internal override string Describe() => (Symbol.Category == BuiltInCategory.OST_Doors ? "Door " : "Window ") + Symbol.Name
            + " at " + Point + " in wall " + Host.Id.IntegerValue + (Sill != null ? string.Format(CultureInfo.InvariantCulture, ", sill {0:0.###} ft", Sill.Value) : "");
    }

    public class Opening : Element
    {
        internal Wall Host = null!;
        internal XYZ Start = XYZ.Zero, End = XYZ.Zero;

        internal override string Describe() => "Opening in wall " + Host.Id.IntegerValue + " from " + Start + " to " + End;
    }

    public class ImportInstance : Element
    {
        internal string File = "";
        internal DWGImportOptions Options = new();
        internal XYZ Offset = XYZ.Zero;

        internal override string Describe() => "Import " + Path.GetFileName(File) + " (" + Options.Unit + ", " + Options.Placement + ") moved by " + Offset;
    }

    public abstract class Curve { }

    public class Line : Curve
    {
        internal XYZ Start = XYZ.Zero, End = XYZ.Zero;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new() { Start = endpoint1, End = endpoint2 };
    }

    public class Wall : Element
    {
        internal Line Curve = null!;
        internal WallType Type = null!;

        /// <summary>
        /// The level, height, offset, flip and structural arguments are ignored here, while Revit
        /// builds the wall from them.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
            => document.Add(new Wall { Curve = (Line)curve, Type = (WallType)document.Get(wallTypeId) });

        /// <summary>
        /// This overload takes the first wall type in the document, whereas Revit uses the
        /// document's default wall type.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
            => Create(document, curve, new FilteredElementCollector(document).OfClass(typeof(WallType)).First().Id, levelId, 10, 0, false, structural);

        internal override string Describe() => "Wall " + Curve.Start + " to " + Curve.End + ", " + Type.Name;
    }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private int mark;

        public Transaction(Document document, string name) => this.document = document;

        public void Start()
        {
            if (document.Open != null) throw new Exceptions.InvalidOperationException("A transaction is already open.");
            document.Open = this;
            mark = document.Elements.Count;
        }

        /// <summary>
        /// Commit here neither checks that Start ran nor returns a status, while Revit's Commit
        /// returns a TransactionStatus and throws on a transaction that was not started.
        /// </summary>
        public void Commit() => document.Open = null;

        public void Dispose()
        {
            if (document.Open != this) return;
            // Rolling back here only drops the elements added since Start. Symbol activation,
            // moves and parameter values changed inside the transaction stay, whereas Revit undoes
            // every change.
            document.Elements.RemoveRange(mark, document.Elements.Count - mark);
            document.Open = null;
        }
    }

    public class Document
    {
        internal readonly List<Element> Elements = new();
        internal Transaction? Open;

        internal Document(DisplayUnit units)
        {
            DisplayUnitSystem = units;
            Create = new Creation.Document(this);
        }

        public DisplayUnit DisplayUnitSystem { get; }
        public Creation.Document Create { get; }

        /// <summary>
        /// Regenerate does nothing in this stub, while Revit recomputes the model's geometry.
        /// </summary>
        public void Regenerate() { }

        /// <summary>
        /// The file is never opened and the view is ignored, so every import is reported as a
        /// success, while Revit reads the DWG and fails on a file it cannot import.
        /// </summary>
        public bool Import(string file, DWGImportOptions options, View pDBView, out ElementId elementId)
        {
            elementId = Add(new ImportInstance { File = file, Options = options }).Id;
            return true;
        }

        internal void Changing()
        {
            if (Open == null) throw new Exceptions.InvalidOperationException("The document can only be changed inside a started transaction.");
        }

        internal T Add<T>(T element, bool setup = false) where T : Element
        {
            if (!setup) Changing();
            element.Id = new ElementId(Elements.Count + 1);
            Elements.Add(element);
            return element;
        }

        internal Element Get(ElementId id) => Elements.First(e => e.Id.IntegerValue == id.IntegerValue);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document) => elements = document.Elements;

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            elements = elements.Where(e => e.Category == category);
            return this;
        }

        /// <summary>
        /// Iterating a collector with no filter applied yields every element here, whereas Revit
        /// throws.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => elements.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            document.Changing();
            // Only import instances can be moved here, and any other element gives an
            // InvalidCastException, while Revit moves any movable element.
            var import = (ImportInstance)document.Get(elementToMove);
            import.Offset += translation;
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class UIControlledApplication
    {
        internal readonly List<string> Tabs = new();
        internal readonly List<RibbonPanel> Panels = new();

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new ArgumentException("The tab " + tabName + " exists already.");
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName)) throw new ArgumentException("No tab " + tabName + ".");
            var panel = new RibbonPanel { Tab = tabName, Name = panelName };
            Panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        internal string Tab = "", Name = "";
        internal readonly List<PushButtonData> Buttons = new();

        public void AddItem(PushButtonData itemData) => Buttons.Add(itemData);
    }

    public class PushButtonData
    {
        /// <summary>
        /// The assembly name is dropped, whereas Revit loads the button's command class from that
        /// assembly.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) => (Name, Text, ClassName) = (name, text, className);

        internal string Name { get; }
        internal string Text { get; }
        internal string ClassName { get; }
        public string? ToolTip { get; set; }
        public System.Windows.Media.ImageSource? LargeImage { get; set; }
        public System.Windows.Media.ImageSource? Image { get; set; }
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) => Application = application;

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        internal UIApplication(UIDocument document) => ActiveUIDocument = document;

        public UIDocument ActiveUIDocument { get; }
    }

    public class UIDocument
    {
        internal UIDocument(Document document, View view) => (Document, ActiveView) = (document, view);

        public Document Document { get; }
        public View ActiveView { get; }
        public Selection Selection { get; } = new();
    }

    public class Selection
    {
        /// <summary>Reads "x,y" in feet from the console; ESC, an empty line or the end of input cancels.</summary>
        public XYZ PickPoint(string statusPrompt)
        {
            while (true)
            {
                var text = TaskDialog.Ask("\n" + statusPrompt + " (x,y in feet): ");
                if (string.IsNullOrEmpty(text) || text == "ESC") throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
                var xy = text!.Split(',').Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToList();
                if (xy.Count == 2 && !xy.Any(double.IsNaN)) return new XYZ(xy[0], xy[1], 0);
            }
        }
    }

    public enum TaskDialogResult { None, Close, Cancel, CommandLink1, CommandLink2, CommandLink3 }

    public enum TaskDialogCommandLinkId { CommandLink1, CommandLink2, CommandLink3 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Cancel = 8 }

    public class TaskDialog
    {
        private readonly string title;
        private readonly List<(TaskDialogCommandLinkId id, string text)> links = new();

        public TaskDialog(string title) => this.title = title;

        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"\n[{title}] " + mainInstruction.Replace("\n", "\n    "));
            return TaskDialogResult.Close;
        }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => links.Add((id, mainContent));

        /// <summary>Lists the command links numbered and reads the choice; anything else is Cancel.</summary>
        public TaskDialogResult Show()
        {
            Console.WriteLine($"\n[{title}] {MainInstruction}\n    {MainContent}");
            for (int i = 0; i < links.Count; i++) Console.WriteLine($"  {i + 1}. {links[i].text}");
            var answer = Ask($"Choice [1-{links.Count}] <Cancel>: ");
            return int.TryParse(answer, out var n) && n >= 1 && n <= links.Count
                ? (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), links[n - 1].id.ToString())
                : TaskDialogResult.Cancel;
        }

        internal static string? Ask(string prompt)
        {
            Console.Write(prompt);
            var line = Console.ReadLine()?.Trim();
            if (Console.IsInputRedirected) Console.WriteLine(line ?? "*Cancel*");
            return line;
        }
    }
}
