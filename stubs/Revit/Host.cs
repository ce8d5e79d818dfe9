// The host example of the Revit stand-in, not Revit: it does the host's part and no more.
//   revit [--units metric|imperial] [--view plan|3d] <plugin.dll>
// loads the plug-in, calls OnStartup on its IExternalApplication with an application that records the
// ribbon, then reads command class names from the console, runs each like a button click and prints
// its Result and the document's new elements (lengths in feet, Revit's internal unit).
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Revit;

public static class Host
{
    public static int Main(string[] args)
    {
        bool imperial = false, plan = true;
        string? plugin = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--units" && i + 1 < args.Length) imperial = args[++i] == "imperial";
            else if (args[i] == "--view" && i + 1 < args.Length) plan = args[++i] != "3d";
            else plugin = args[i];
        }
        if (plugin == null)
        {
            Console.Error.WriteLine("usage: revit [--units metric|imperial] [--view plan|3d] <plugin.dll>");
            return 2;
        }
        var ui = Open(imperial, plan);
        var assembly = Assembly.LoadFrom(plugin);
        Start(assembly);
        while (true)
        {
            Console.Write("\nCommand class: ");
            var line = Console.ReadLine();
            if (line == null) return 0;
            if (Console.IsInputRedirected) Console.WriteLine(line);
            if (line.Trim().Length > 0) Run(assembly, line.Trim(), ui);
        }
    }

    /// <summary>A new project: a level, a floor plan (or a 3D view) on it, wall types, a door and a window.</summary>
    public static UIDocument Open(bool imperial, bool plan)
    {
        var doc = new Document(imperial ? DisplayUnit.IMPERIAL : DisplayUnit.METRIC);
        var level = doc.Add(new Level { Name = "Level 1" }, setup: true);
        View view = doc.Add(plan ? new ViewPlan { Name = "Level 1", GenLevel = level } : new View { Name = "{3D}" }, setup: true);
        foreach (var mm in new[] { 100, 200, 300 })
            doc.Add(new WallType { Name = $"Generic - {mm}mm", Kind = WallKind.Basic, Width = mm / 304.8 }, setup: true);
        doc.Add(new WallType { Name = "Curtain Wall", Kind = WallKind.Curtain }, setup: true);
        doc.Add(new FamilySymbol { Name = "Single-Flush 0915 x 2134mm", Category = BuiltInCategory.OST_Doors, Document = doc }, setup: true);
        doc.Add(new FamilySymbol { Name = "Fixed 0915 x 1220mm", Category = BuiltInCategory.OST_Windows, Document = doc }, setup: true);
        return new UIDocument(doc, view);
    }

    private static IEnumerable<Type> Types(Assembly plugin)
    {
        try { return plugin.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
    }

    /// <summary>Calls OnStartup and prints the ribbon it made; a failure (WPF under Mono) is reported.</summary>
    public static void Start(Assembly plugin)
    {
        var app = new UIControlledApplication();
        foreach (var type in Types(plugin).Where(t => typeof(IExternalApplication).IsAssignableFrom(t)))
        {
            try { Console.WriteLine(type.Name + ".OnStartup: " + ((IExternalApplication)Activator.CreateInstance(type)).OnStartup(app)); }
            catch (Exception ex) { Console.WriteLine($"{type.Name}.OnStartup failed ({ex.GetType().Name}: {ex.Message}); the commands still run."); }
        }
        foreach (var panel in app.Panels)
            Console.WriteLine($"Tab {panel.Tab}, panel {panel.Name}: " + string.Join(", ", panel.Buttons.Select(b => b.Text.Replace('\n', ' ') + " -> " + b.ClassName)));
    }

    /// <summary>Runs a command class like a button click; prints its Result and the new elements.</summary>
    public static Result Run(Assembly plugin, string className, UIDocument ui)
    {
        var commands = Types(plugin).Where(t => typeof(IExternalCommand).IsAssignableFrom(t)).ToList();
        var type = commands.FirstOrDefault(t => t.Name == className || t.FullName == className);
        if (type == null)
        {
            Console.WriteLine($"No command class {className}; the plug-in has " + string.Join(", ", commands.Select(t => t.Name)));
            return Result.Failed;
        }
        int before = ui.Document.Elements.Count;
        string message = "";
        Result result;
        try { result = ((IExternalCommand)Activator.CreateInstance(type)).Execute(new ExternalCommandData(new UIApplication(ui)), ref message, new ElementSet()); }
        catch (Exception ex)
        {
            result = Result.Failed;
            message = ex.GetType().Name + ": " + ex.Message;
        }
        Console.WriteLine($"\n{type.Name}: {result} {message}");
        foreach (var element in ui.Document.Elements.Skip(before)) Console.WriteLine($"  {element.Id.IntegerValue}: {element.Describe()}");
        return result;
    }
}
