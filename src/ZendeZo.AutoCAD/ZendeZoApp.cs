using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

namespace ZendeZo.AutoCAD;

/// <summary>
/// Loaded by AutoCAD's APPLOAD (or the .bundle installer). Greets the user and adds the ribbon.
/// </summary>
public class ZendeZoApp : IExtensionApplication
{
    public void Initialize()
    {
        // Any failure here is swallowed, so a missing document or a ribbon error never stops
        // AutoCAD from loading the add-in.
        try
        {
            // MdiActiveDocument can be null at startup, so the greeting is simply skipped then.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                "\nPlan Chat AI drafter loaded. Commands: SKETCH2CAD (image to DWG), AIPLAN (text to CAD), "
                + "ZENDEZO (dialog), ZENDEZOOPEN (insert a project).\n");
            Ribbon.AddWhenReady();
        }
        catch { /* never block host loading */ }
    }

    public void Terminate() { }
}
