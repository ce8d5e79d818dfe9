// The host example of the AutoCAD stand-in, not AutoCAD: it does the host's part and no more.
//   acad [--insunits m|mm|cm|in|ft|none] <plugin.dll>
// loads the plug-in, calls Initialize on its IExtensionApplication, registers its [CommandMethod]s,
// then reads commands at a "Command:" prompt and runs what each queued with SendStringToExecute.
// At the end of input it prints the drawing: block definitions and model space, per layer.
using System.Globalization;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD;

public static class Host
{
    private static readonly Dictionary<string, MethodInfo> Commands = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<Type, object> Instances = new();

    public static int Main(string[] args)
    {
        var units = UnitsValue.Meters;
        string? plugin = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--insunits" && i + 1 < args.Length) units = Units(args[++i]);
            else plugin = args[i];
        }
        if (plugin == null)
        {
            Console.Error.WriteLine("usage: acad [--insunits m|mm|cm|in|ft|none] <plugin.dll>");
            return 2;
        }
        var doc = Open(units);
        Load(Assembly.LoadFrom(plugin));
        while (true)
        {
            Console.Write("\nCommand: ");
            var line = Console.ReadLine();
            if (line == null) break;
            if (Console.IsInputRedirected) Console.WriteLine(line);
            if (line.Trim().Length > 0) Execute(line);
        }
        // The plug-in's IExtensionApplication.Terminate is never called at the end of input, while
        // AutoCAD calls it as it shuts down.
        Console.WriteLine(Describe(doc.Database));
        return 0;
    }

    private static UnitsValue Units(string name) => name switch
    {
        "m" => UnitsValue.Meters, "mm" => UnitsValue.Millimeters, "cm" => UnitsValue.Centimeters,
        "in" => UnitsValue.Inches, "ft" => UnitsValue.Feet, "none" => UnitsValue.Undefined,
        _ => throw new ArgumentException("--insunits takes m, mm, cm, in, ft or none"),
    };

    /// <summary>A new drawing in the given units, made the active document.</summary>
    public static Document Open(UnitsValue units)
    {
        var doc = new Document(new Database(true, false) { Insunits = units });
        Application.DocumentManager.MdiActiveDocument = doc;
        return doc;
    }

    public static void Load(Assembly plugin)
    {
        Type[] types;
        try { types = plugin.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
        foreach (var method in types.SelectMany(t => t.GetMethods()))
            if (method.GetCustomAttribute<CommandMethodAttribute>() is { } command) Commands[command.GlobalName] = method;
        foreach (var type in types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
            ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();
    }

    /// <summary>Runs one command line, then what it queued.</summary>
    public static void Execute(string line)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // Only the first word of the line is kept and the rest is dropped, whereas AutoCAD passes
        // the text after a command name on to that command's prompts.
        var name = line.Replace("\u0003", "").Trim().Split(' ')[0].TrimStart('_', '.');
        if (!Commands.TryGetValue(name, out var method))
            Console.WriteLine($"\n{name}: not a command of the plug-in; the stand-in has no commands of its own.");
        else
        {
            var type = method.DeclaringType!;
            if (!method.IsStatic && !Instances.ContainsKey(type)) Instances[type] = Activator.CreateInstance(type);
            try { method.Invoke(method.IsStatic ? null : Instances[type], null); }
            catch (TargetInvocationException ex) { Console.WriteLine($"\n{name} failed: {ex.InnerException!.Message}"); }
        }
        while (doc.Queued.Count > 0)
        {
            var next = doc.Queued.Dequeue();
            Console.Write("\nCommand: " + next.Replace("\u0003", "").Trim());
            Execute(next);
        }
    }

    /// <summary>Block definitions and model space: block references, and entities per layer.</summary>
    public static string Describe(Database db)
    {
        string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        var sb = new StringBuilder("\nDrawing, units " + db.Insunits + ":");
        foreach (var block in db.Blocks.Records.Values.OrderBy(b => b == db.ModelSpace))
        {
            sb.Append(block == db.ModelSpace ? "\nModel space:" : "\nBlock " + block.Name + ":");
            foreach (var r in block.Entities.OfType<BlockReference>())
                sb.Append($"\n  block reference {r.Block.Name} at {r.Position} scale {F(r.ScaleFactors.Factor)}");
            foreach (var layer in block.Entities.Where(e => e is not BlockReference).GroupBy(e => e.Layer).OrderBy(g => g.Key))
                sb.Append($"\n  {layer.Key}: " + string.Join(", ", layer.GroupBy(e => e.GetType().Name).Select(g => g.Count() + " " + g.Key)));
            var points = block.Entities.SelectMany(e => e.Points).ToList();
            if (points.Count > 0)
                sb.Append($"\n  extents ({F(points.Min(p => p.X))},{F(points.Min(p => p.Y))}) to ({F(points.Max(p => p.X))},{F(points.Max(p => p.Y))})");
        }
        return sb.ToString();
    }
}
