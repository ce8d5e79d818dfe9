using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace ZendeZo.AutoCAD;

public class ZendeZoApp : IExtensionApplication
{
    public void Initialize()
    {
        // Any failure here is swallowed so that a load-time error cannot stop the plug-in from
        // loading.
        try
        {
            // MdiActiveDocument can be null at startup, so the greeting is simply skipped then.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                "\nPlan Chat AI drafter loaded. Commands: SKETCH2CAD (image to DWG), " +
                "AIPLAN (text to CAD), ZENDEZO (dialog), ZENDEZOOPEN (insert a project).\n");

            Ribbon.AddWhenReady();
        }
        catch
        {
        }
    }

    public void Terminate()
    {
    }
}
