// A plain stand-in of the AutoCAD .NET API, not AutoCAD: only the members the ZendeZo plug-in calls.
// Prompts read the console (a line answers, an empty line is Enter, ESC or the end of input cancels),
// alerts print, modal dialogs are real WinForms windows. A Database holds a block table and model
// space and reads DXF text (LINE, TEXT); a transaction applies changes at once and never rolls back.
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    public enum CommandFlags { Modal = 0 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// The group name and flags are dropped and only the global name is kept, while AutoCAD's
        /// attribute exposes all three.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) => GlobalName = globalName;

        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z) => (X, Y, Z) = (x, y, z);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new(0, 0, 0);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})", X, Y, Z);
    }

    public readonly struct Scale3d
    {
        public Scale3d(double factor) => Factor = factor;

        internal double Factor { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();

        // The stand-in has no workspaces, so no system variable ever changes.
        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged { add { } remove { } }

        public static void ShowAlertDialog(string message) => Console.WriteLine("\n[Alert] " + message.Replace("\n", "\n        "));
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);

        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form form) => form.ShowDialog();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; } = null!;
    }

    public class Document
    {
        internal readonly Queue<string> Queued = new();

        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>
        /// The returned lock does nothing and its Dispose is empty; in AutoCAD this call locks the
        /// document until the lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new();

        /// <summary>Queued; the host runs it when the current command has ended.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Queued.Enqueue(command);
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public string Name { get; } = "";
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    using Autodesk.AutoCAD.ApplicationServices;

    public enum PromptStatus { OK, None, Cancel }

    public class PromptOptions
    {
        public PromptOptions(string message) => Message = message;

        public string Message { get; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }

        public bool AllowSpaces { get; set; }
    }

    public class PromptOpenFileOptions : PromptOptions
    {
        public PromptOpenFileOptions(string message) : base(message) { }

        public string Filter { get; set; } = "";
        public string DialogCaption { get; set; } = "";
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
            => Keywords = globalKeywords.Split(' ');

        internal string[] Keywords { get; }
        public bool AllowNone { get; set; }
    }

    public class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }

        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text = "") => (Status, StringResult) = (status, text);

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string text = "") : base(status, text) { }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default) : base(status) => Value = value;

        public Point3d Value { get; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value = 0) : base(status) => Value = value;

        public int Value { get; }
    }

    public class Editor
    {
        internal Editor(Document document) => Document = document;

        public Document Document { get; }

        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>One answer from the console; null when cancelled by ESC or the end of input.</summary>
        private static string? Ask(string prompt)
        {
            Console.Write(prompt);
            var line = Console.ReadLine()?.Trim();
            if (Console.IsInputRedirected) Console.WriteLine(line ?? "*Cancel*");
            return line == null || line == "\u001b" || line.Equals("ESC", StringComparison.OrdinalIgnoreCase) ? null : line;
        }

        public PromptResult GetString(PromptStringOptions options)
            => Ask(options.Message) is { } text ? new PromptResult(PromptStatus.OK, text) : new PromptResult(PromptStatus.Cancel);

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
        {
            while (true)
            {
                var path = Ask("\n" + options.DialogCaption + " (" + options.Message + "), file: ");
                if (path == null) return new PromptFileNameResult(PromptStatus.Cancel);
                if (File.Exists(path)) return new PromptFileNameResult(PromptStatus.OK, Path.GetFullPath(path));
                WriteMessage("\nNo such file: " + path);
            }
        }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var text = Ask(options.Message);
                if (text == null) return new PromptPointResult(PromptStatus.Cancel);
                if (text.Length == 0 && options.AllowNone) return new PromptPointResult(PromptStatus.None);
                var xyz = text.Split(',').Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToList();
                if (xyz.Count is 2 or 3 && !xyz.Any(double.IsNaN))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(xyz[0], xyz[1], xyz.Count == 3 ? xyz[2] : 0));
                WriteMessage("\nPoint or option keyword required (x,y).");
            }
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var text = Ask(options.Message);
                if (text == null) return new PromptResult(PromptStatus.Cancel);
                if (text.Length == 0 && options.AllowNone) return new PromptResult(PromptStatus.None);
                var keyword = options.Keywords.FirstOrDefault(k => text.Length > 0 && k.StartsWith(text, StringComparison.OrdinalIgnoreCase));
                if (keyword != null) return new PromptResult(PromptStatus.OK, keyword);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                var text = Ask(options.Message);
                if (text == null) return new PromptIntegerResult(PromptStatus.Cancel);
                if (text.Length == 0 && options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, options.DefaultValue);
                if (int.TryParse(text, out var n) && n >= options.LowerLimit && n <= options.UpperLimit)
                    return new PromptIntegerResult(PromptStatus.OK, n);
                WriteMessage($"\nValue must be between {options.LowerLimit} and {options.UpperLimit}.");
            }
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum FileOpenMode { OpenForReadAndAllShare }

    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

    public static class UnitsConverter
    {
        public static double GetConversionFactor(UnitsValue from, UnitsValue to) => Metres(from) / Metres(to);

        private static double Metres(UnitsValue unit) => unit switch
        {
            UnitsValue.Inches => 0.0254, UnitsValue.Feet => 0.3048, UnitsValue.Millimeters => 0.001,
            UnitsValue.Centimeters => 0.01, UnitsValue.Meters => 1,
            _ => throw new ArgumentException("No conversion for " + unit),
        };
    }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new();

        /// <summary>True once ESC is pressed, or typed ahead in scripted input.</summary>
        public bool UserBreak()
        {
            if (!Console.IsInputRedirected)
            {
                while (Console.KeyAvailable) if (Console.ReadKey(true).Key == ConsoleKey.Escape) return true;
                return false;
            }
            if (Console.In.Peek() != 27) return false;
            Console.In.ReadLine();
            return true;
        }
    }

    public readonly struct ObjectId
    {
        internal ObjectId(DBObject target) => Target = target;

        internal DBObject Target { get; }
    }

    public abstract class DBObject
    {
        public ObjectId ObjectId => new(this);
    }

    public abstract class Entity : DBObject
    {
        internal BlockTableRecord? Owner;

        public string Layer { get; set; } = "0";

        /// <summary>
        /// The entity leaves its owner's list at once and is gone from the drawing, whereas AutoCAD
        /// only marks it erased and keeps it in the database.
        /// </summary>
        public void Erase()
        {
            Owner?.Entities.Remove(this);
            Owner = null;
        }

        /// <summary>A copy scaled about the origin, then moved to <paramref name="at"/>.</summary>
        internal abstract Entity Transformed(double scale, Point3d at);

        internal abstract IEnumerable<Point3d> Points { get; }

        internal static Point3d Map(Point3d p, double scale, Point3d at) => new(p.X * scale + at.X, p.Y * scale + at.Y, p.Z * scale + at.Z);
    }

    public class Line : Entity
    {
        internal Point3d Start, End;

        internal override Entity Transformed(double scale, Point3d at) => new Line { Layer = Layer, Start = Map(Start, scale, at), End = Map(End, scale, at) };

        internal override IEnumerable<Point3d> Points => new[] { Start, End };
    }

    public class DBText : Entity
    {
        internal Point3d Position;
        internal double Height;
        internal string Text = "";

        internal override Entity Transformed(double scale, Point3d at)
            => new DBText { Layer = Layer, Position = Map(Position, scale, at), Height = Height * scale, Text = Text };

        internal override IEnumerable<Point3d> Points => new[] { Position };
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            Block = (BlockTableRecord)blockTableRecord.Target;
        }

        internal BlockTableRecord Block { get; }
        public Point3d Position { get; }
        public Scale3d ScaleFactors { get; set; } = new(1);

        public void ExplodeToOwnerSpace()
        {
            foreach (var entity in Block.Entities.ToList()) Owner!.AppendEntity(entity.Transformed(ScaleFactors.Factor, Position));
        }

        internal override Entity Transformed(double scale, Point3d at)
            => new BlockReference(Map(Position, scale, at), Block.ObjectId) { Layer = Layer, ScaleFactors = new(ScaleFactors.Factor * scale) };

        internal override IEnumerable<Point3d> Points => Block.Entities.SelectMany(e => e.Points).Select(p => Map(p, ScaleFactors.Factor, Position));
    }

    public class BlockTableRecord : DBObject
    {
        internal readonly List<Entity> Entities = new();

        internal BlockTableRecord(string name) => Name = name;

        public string Name { get; }

        public ObjectId AppendEntity(Entity entity)
        {
            entity.Owner = this;
            Entities.Add(entity);
            return entity.ObjectId;
        }
    }

    public class BlockTable : DBObject
    {
        internal readonly Dictionary<string, BlockTableRecord> Records = new(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => Records.ContainsKey(name);
    }

    public sealed class Transaction : IDisposable
    {
        /// <summary>
        /// The mode is ignored and the object itself comes back, so one opened ForRead can be
        /// changed here; AutoCAD throws when a read-opened object is modified.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Target;

        /// <summary>
        /// Does nothing, because AppendEntity alone puts the entity in its block, while AutoCAD
        /// needs this call to hand a new object to the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit() { }

        public void Dispose() { }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new();

        public Transaction StartOpenCloseTransaction() => new();
    }

    public sealed class Database : IDisposable
    {
        internal readonly BlockTable Blocks = new();
        internal readonly BlockTableRecord ModelSpace = new("*Model_Space");

        /// <summary>
        /// Both flags are ignored and the block table always starts with just model space, while
        /// AutoCAD builds a default or an empty drawing depending on them.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument) => Blocks.Records[ModelSpace.Name] = ModelSpace;

        public UnitsValue Insunits { get; set; }
        public ObjectId BlockTableId => Blocks.ObjectId;
        public ObjectId CurrentSpaceId => ModelSpace.ObjectId;
        public TransactionManager TransactionManager { get; } = new();

        /// <summary>
        /// The log file name is ignored and no log is written.
        /// </summary>
        public void DxfIn(string fileName, string logFilename) => ReadDxf(fileName);

        /// <summary>Reads the drawing as DXF text: the service stand-in serves plan.dwg as DXF.</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => ReadDxf(fileName);

        public void CloseInput(bool closeFile) { }

        /// <summary>Copies the source's model space into a new block definition.</summary>
        public ObjectId Insert(string blockName, Database source, bool preserveSourceDatabase)
        {
            var block = new BlockTableRecord(blockName);
            foreach (var entity in source.ModelSpace.Entities) block.AppendEntity(entity.Transformed(1, Point3d.Origin));
            Blocks.Records[blockName] = block;
            return block.ObjectId;
        }

        public void Dispose() { }

        private void ReadDxf(string path)
        {
            var lines = File.ReadAllLines(path);
            Entity? entity = null;
            double[] xyz = new double[6];
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), out var code)) throw new InvalidDataException("Not a DXF drawing: " + path);
                var value = lines[i + 1].Trim();
                double Number() => double.Parse(value, CultureInfo.InvariantCulture);
                switch (code)
                {
                    case 0:
                        Add(entity, xyz);
                        entity = value switch { "LINE" => new Line(), "TEXT" => new DBText(), _ => null };
                        xyz = new double[6];
                        break;
                    case 8 when entity != null: entity.Layer = value; break;
                    case 10 or 20 or 30 or 11 or 21 or 31 when entity != null: xyz[code % 10 * 3 + code / 10 - 1] = Number(); break;
                    case 40 when entity is DBText text: text.Height = Number(); break;
                    case 1 when entity is DBText text: text.Text = value; break;
                }
            }
            Add(entity, xyz);
        }

        private void Add(Entity? entity, double[] xyz)
        {
            if (entity is Line line) (line.Start, line.End) = (new Point3d(xyz[0], xyz[1], xyz[2]), new Point3d(xyz[3], xyz[4], xyz[5]));
            if (entity is DBText text) text.Position = new Point3d(xyz[0], xyz[1], xyz[2]);
            if (entity != null) ModelSpace.AppendEntity(entity);
        }
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl? Ribbon { get; } = new();

        // The stand-in's ribbon is there from the start, so no item is ever initialized later.
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized { add { } remove { } }
    }

    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new();

        public RibbonTab? FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonTab
    {
        public string Title { get; set; } = "";
        public string Id { get; set; } = "";
        public List<RibbonPanel> Panels { get; } = new();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; } = "";
        public List<RibbonItem> Items { get; } = new();
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonItem
    {
        public string Text { get; set; } = "";
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public System.Windows.Media.ImageSource? LargeImage { get; set; }
        public System.Windows.Media.ImageSource? Image { get; set; }
        public object? ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public object? CommandParameter { get; set; }
        public System.Windows.Input.ICommand? CommandHandler { get; set; }
    }
}
