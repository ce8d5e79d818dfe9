/*
 * Registers the plug-in's ribbon at Revit startup: a tab with three panels holding six push
 * buttons. Each button is bound to a command class in this assembly and given a tooltip and icons
 * loaded from embedded resources.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using ZendeZo.Core;

namespace ZendeZo.RevitPlugin;

public class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication app)
    {
        // Creating a tab that already exists throws, so the error is ignored and the panels go
        // onto the existing tab.
        try { app.CreateRibbonTab("ZendeZo"); } catch { /* tab already exists */ }
        var asm = Assembly.GetExecutingAssembly().Location;
        var panel = app.CreateRibbonPanel("ZendeZo", "AI drafter");
        Add(panel, "pcSketch", "Sketch\nto Revit", typeof(SketchCommand), "sketch", "Image to Revit: turn a sketch, photo or plan image into a CAD floor plan and native Revit walls, doors and windows.", asm);
        Add(panel, "pcText", "Text\nto Revit", typeof(TextCommand), "text", "Describe a building; the AI drafter draws the floor plan.", asm);
        var projects = app.CreateRibbonPanel("ZendeZo", "Projects");
        Add(projects, "pcOpen", "My\nprojects", typeof(OpenCommand), "open", "Insert one of your ZendeZo drawings.", asm);
        Add(projects, "pcWeb", "Open in\nbrowser", typeof(WebCommand), "web", "Change a drawing by chat, see it in 3D, render it.", asm);
        var account = app.CreateRibbonPanel("ZendeZo", "Account");
        Add(account, "pcLogin", "Sign in", typeof(LoginCommand), "user", "Sign in to ZendeZo in your browser.", asm);
        Add(account, "pcLogout", "Sign out", typeof(LogoutCommand), "logout", "Sign out of ZendeZo on this computer.", asm);
        return Result.Succeeded;
    }
    public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;

    private static void Add(RibbonPanel panel, string name, string text, Type cmd, string icon, string tip, string asm)
    {
        // Revit loads the command later by assembly path and the type's full name, so the button
        // runs whatever class carries that name at click time.
        var data = new PushButtonData(name, text, asm, cmd.FullName) { ToolTip = tip };
        // The size is appended to the base icon name, e.g. "sketch" gives "sketch32" for the large
        // image and "sketch16" for the small one.
        data.LargeImage = Img(icon + "32");
        data.Image = Img(icon + "16");
        panel.AddItem(data);
    }

    private static System.Windows.Media.Imaging.BitmapImage? Img(string name)
    {
        try
        {
            // Resource names are "ZendeZo.Icons.<name>.png"; a missing resource gives a button
            // without an image instead of failing startup.
            var s = typeof(App).Assembly.GetManifestResourceStream("ZendeZo.Icons." + name + ".png");
            if (s is null) return null;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = s;
            // OnLoad reads the whole stream during EndInit, so the bitmap no longer needs the
            // stream; Freeze then makes it read-only so it can be shared across threads.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
}
