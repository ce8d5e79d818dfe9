/*
 * Implements the drafting commands on top of one shared service client. A command collects an
 * image and/or a written brief. Draft then makes sure the user is signed in, starts a drafting job
 * and waits on it in a progress window. Insert turns the finished drawing into Revit elements: it
 * asks what to build and where the origin goes, downloads the wall model and/or a DWG file, and
 * applies both in one transaction. Every network step runs through Wait, which reports errors and
 * returns null whenever the work produced no result.
 */
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZendeZo.Core;

namespace ZendeZo.RevitPlugin;

internal static class Flow
{
    /// <summary>
    /// One client serves all commands, so a sign-in made by any command is seen by the others.
    /// </summary>
    internal static readonly ZendeZoClient Client = new("Revit");
    /// <summary>
    /// Drawing coordinates arrive in meters while the Revit API works in feet; every model length
    /// is multiplied by this.
    /// </summary>
    private const double FeetPerMeter = 3.280839895;     // meters → feet

    public static void Alert(string msg) => TaskDialog.Show("ZendeZo", msg);

    // ---- drafter flows ---------------------------------------------------------------------

    public static Result Draft(UIDocument ui, string brief, string? image)
    {
        // The plan is inserted on the active view's level, so a non-plan view ends the command
        // before any request is made.
        if (ui.ActiveView is not ViewPlan)
            { Alert("Open a floor plan view first: the plan is placed on its level."); return Result.Cancelled; }
        if (!EnsureSignedIn()) return Result.Cancelled;   // signs in inline
        // Drawing units follow the document's display system: imperial projects ask for feet, all
        // others for meters.
        bool feet = ui.Document.DisplayUnitSystem == DisplayUnit.IMPERIAL;
        var units = feet ? "ft" : "m";

        var outcome = Wait("The AI drafter is drawing your plan (1 to 4 minutes)", async log =>
        {
            log(image != null ? "Sending " + Path.GetFileName(image) + "..." : "Sending your brief...");
            var started = await Client.StartDraftAsync(brief, image, units).ConfigureAwait(false);
            if (started.Trial) log("This is your free design.");
            return await Client.WaitAsync(started.Id, log).ConfigureAwait(false);
        });
        if (outcome is null) return Result.Cancelled;             // closed, stopped, or failed
        // Zero versions means the job ended without a drawing; the service's error text is shown
        // when present.
        if (outcome.Versions == 0)
            { Alert(outcome.Error ?? "The drafter could not make a drawing from this. Any credits were refunded."); return Result.Failed; }

        return Insert(ui, outcome.Id, outcome.Title, outcome.Versions);
    }

    public static Result Insert(UIDocument ui, string id, string title, int version)
    {
        var doc = ui.Document;
        if (ui.ActiveView is not ViewPlan view) { Alert("Open a floor plan view first: the plan is placed on its level."); return Result.Cancelled; }

        var choice = new TaskDialog("ZendeZo")
        {
            MainInstruction = $"Insert \"{title}\" (version {version})",
            MainContent = "Native Revit walls, doors and windows are built from the drawing; the CAD drawing (dimensions, furniture, labels) is imported into this view.",
        };
        choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Walls, doors and windows + CAD drawing");
        choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Walls, doors and windows only");
        choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "CAD drawing only (DWG import)");
        choice.CommonButtons = TaskDialogCommonButtons.Cancel;
        var res = choice.Show();
        if (res == TaskDialogResult.Cancel) return Result.Cancelled;
        // CommandLink1 sets both flags, CommandLink2 only walls, CommandLink3 only the DWG import.
        bool walls = res != TaskDialogResult.CommandLink3, dwg = res != TaskDialogResult.CommandLink2;

        XYZ at;
        // The picked point is flattened to z = 0 so it only shifts the plan within the level; a
        // cancelled or invalid pick falls back to the project origin.
        try { var p = ui.Selection.PickPoint("Pick where the plan's origin goes (ESC for the project origin)"); at = new XYZ(p.X, p.Y, 0); }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { at = XYZ.Zero; }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { at = XYZ.Zero; }

        Dictionary<string, object?>? model = null;
        string? file = null;
        var ok = Wait("Downloading the drawing", async log =>
        {
            if (walls) model = await Client.ModelAsync(id).ConfigureAwait(false);
            if (dwg)
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZendeZo");
                var path = Path.Combine(dir, Safe(title) + "-v" + version + ".dwg");
                // When the DWG download hits a paywall, file stays null and the message is logged;
                // the wall model, if requested, is still used.
                try { await Client.DownloadAsync(id, "plan.dwg", path).ConfigureAwait(false); file = path; }
                catch (PaywallException pe) { log(pe.Message); }      // CAD export is a paid feature
            }
            return "ok";
        });
        if (ok is null) return Result.Failed;
        // Only the DWG-only choice stops here; when walls were also chosen, a missing DWG just
        // leaves the CAD import out.
        if (dwg && file is null && !walls)
            { Alert("Files of a free design come with any plan. Walls, doors and windows can still be built: run again and choose \"Walls, doors and windows only\"."); return Result.Cancelled; }

        // Walls, openings and the import share one transaction, so the whole insertion is a single
        // undo step.
        using var tx = new Transaction(doc, "ZendeZo: insert " + (title ?? "plan"));
        tx.Start();
        int nWall = 0, nDoor = 0, nWin = 0, nOpen = 0;
        if (walls && model != null)
            (nWall, nDoor, nWin, nOpen) = BuildWalls(doc, view.GenLevel, model, at);
        if (file != null)
        {
            var opts = new DWGImportOptions { Unit = ImportUnit.Meter, Placement = ImportPlacement.Origin, ThisViewOnly = true, ColorMode = ImportColorMode.BlackAndWhite };
            // The DWG is imported at the origin in meters and then moved by the picked point,
            // matching how PlanPoint shifts the walls; a zero offset skips the move.
            if (doc.Import(file, opts, view, out var imported) && at.GetLength() > 1e-9)
                ElementTransformUtils.MoveElement(doc, imported, at);
        }
        tx.Commit();
        Alert($"Inserted \"{title}\": {nWall} walls, {nDoor} doors, {nWin} windows, {nOpen} openings"
              + (file != null ? " and the CAD drawing." : ".") + "\n\nDoors and windows use the first door/window family loaded in this project; swap the types as you like.");
        return Result.Succeeded;
    }

    private static (int walls, int doors, int windows, int openings) BuildWalls(Document doc, Level level, Dictionary<string, object?> m, XYZ at)
    {
        var types = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Where(w => w.Kind == WallKind.Basic).ToList();
        // Converts a model point [x, y] in meters to feet and shifts it by the picked origin, e.g.
        // [2, 1] with a zero origin gives (6.56, 3.28, 0).
        XYZ PlanPoint(List<object> pt) => new XYZ(MiniJson.Num(pt, 0) * FeetPerMeter, MiniJson.Num(pt, 1) * FeetPerMeter, 0) + at;
        var doorType = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault();
        var winType = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Windows).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault();
        // A family symbol must be active before instances can be created from it; activation
        // happens inside the caller's transaction.
        if (doorType != null && !doorType.IsActive) doorType.Activate();
        if (winType != null && !winType.IsActive) winType.Activate();

        var walls = new List<Wall>();
        int nWall = 0, nDoor = 0, nWin = 0, nOpen = 0;
        var wallList = MiniJson.Arr(m, "walls")?.OfType<Dictionary<string, object?>>().ToList() ?? new List<Dictionary<string, object?>>();
        foreach (var w in wallList)
        {
            var a = PlanPoint(MiniJson.Arr(w, "a")!); var b = PlanPoint(MiniJson.Arr(w, "b")!);
            // Openings refer to walls by index in the model's wall list, so a null placeholder
            // keeps walls[i] matching wallList[i].
            if (a.DistanceTo(b) < 0.05)                 // skip collapsed walls, keep the indices aligned
            { walls.Add(null!); continue; }
            // Thickness defaults to 0.15 m (about 0.49 ft), and the basic type with the closest
            // width is used; with no basic type, the document's default wall type is used.
            double th = MiniJson.Num(w, "t", 0.15) * FeetPerMeter;
            var wt = types.OrderBy(x => Math.Abs(x.Width - th)).FirstOrDefault();
            Wall wall = wt != null
                ? Wall.Create(doc, Line.CreateBound(a, b), wt.Id, level.Id, 8.8582677165 /* 2.7 m */, 0, false, false)
                : Wall.Create(doc, Line.CreateBound(a, b), level.Id, false);
            walls.Add(wall);
            nWall++;
        }
        // Regenerating brings the new walls' geometry up to date before doors, windows and
        // openings are hosted in them.
        doc.Regenerate();
        foreach (var o in MiniJson.Arr(m, "openings")?.OfType<Dictionary<string, object?>>() ?? new List<Dictionary<string, object?>>())
        {
            // A missing wall index reads as -1; that, an index past the list or one pointing at a
            // skipped wall drops the opening.
            int wi = (int)MiniJson.Num(o, "wall", -1);
            if (wi < 0 || wi >= wallList.Count || walls[wi] == null) continue;
            var wall = walls[wi];
            var a = PlanPoint(MiniJson.Arr(wallList[wi], "a")!); var b = PlanPoint(MiniJson.Arr(wallList[wi], "b")!);
            var dir = (b - a).Normalize();
            double s0 = MiniJson.Num(o, "s0") * FeetPerMeter, s1 = MiniJson.Num(o, "s1") * FeetPerMeter;
            // s0 and s1 are distances along the wall from its start point a; e.g. s0 = 1 and s1 =
            // 2 m place the instance 1.5 m, about 4.92 ft, from a.
            var mid = a + dir * ((s0 + s1) / 2);
            // A missing kind counts as a door.
            var kind = MiniJson.Str(o, "kind") ?? "door";
            try
            {
                // "sliding" is placed as a door; a door or window whose family is missing from the
                // project falls through to a plain opening, as does any other kind.
                if (kind is "door" or "sliding" && doorType != null) { doc.Create.NewFamilyInstance(mid, doorType, wall, level, StructuralType.NonStructural); nDoor++; }
                else if (kind == "window" && winType != null)
                {
                    var inst = doc.Create.NewFamilyInstance(mid, winType, wall, level, StructuralType.NonStructural);
                    inst.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set(2.9527559055); // 0.9 m
                    nWin++;
                }
                else
                {
                    // The rectangle's corners are the point at s0 at z 0 and the point at s1
                    // raised 7.874 ft.
                    doc.Create.NewOpening(wall, a + dir * s0, a + dir * s1 + new XYZ(0, 0, 7.874015748)); // 2.4 m head
                    nOpen++;
                }
            }
            catch { /* skip openings that could not be placed */ }
        }
        return (nWall, nDoor, nWin, nOpen);
    }

    // ---- sign-in helper --------------------------------------------------------------------
    /// <summary>If not signed in, completes the browser sign-in here and reports whether it succeeded.</summary>
    public static bool EnsureSignedIn()
    {
        // Returns at once when the client already holds a sign-in, so no window is shown.
        if (Client.SignedIn) return true;
        var r = Wait("Sign in to ZendeZo in your browser, then click \"Continue in Revit\".", async log =>
        {
            log("Your browser opens on the ZendeZo sign-in page (waiting up to 5 minutes).");
            await Client.SignInAsync().ConfigureAwait(false);
            // An empty string rather than null is returned, so a successful sign-in with no email
            // still counts as success below.
            return Client.Email ?? "";
        });
        return r != null;
    }

    public static string Safe(string s)
    {
        // Lower-cases the title and turns each run of other characters into one hyphen, e.g. "My
        // House #2" becomes "my-house-2"; an empty result falls back to "plan", and long names are
        // cut to 48 characters without a trailing hyphen.
        s = Regex.Replace((s ?? "plan").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return s.Length == 0 ? "plan" : s.Length > 48 ? s[..48].Trim('-') : s;
    }

    /// <summary>Log window that runs the task on a background thread, so the browser can complete the sign-in
    /// while the window stays responsive.</summary>
    public static T? Wait<T>(string title, Func<Action<string>, Task<T>> work) where T : class
    {
        // A null result covers failure, a stop click and closing the window; Error is set only
        // when the task itself threw.
        using var win = new ZendeZo.Core.ProgressForm(title);
        var result = win.Run(work);
        if (win.Error is { } ex)
        {
            // A 401 clears the stored sign-in so the next EnsureSignedIn prompts again; a 402 also
            // opens the pricing page after the message.
            if (ex is ZendeZoException pe && pe.Status == 401) Client.SignOut();
            Alert(ex is ZendeZoException p ? p.Message : "Something went wrong: " + ex.Message);
            if (ex is ZendeZoException pc && pc.Status == 402) ZendeZoClient.OpenUrl("https://zendezo.example/pricing");
        }
        return result;
    }

    public static string? AskBrief(string title, string hint, bool required)
    {
        using var form = new System.Windows.Forms.Form { Text = "ZendeZo", Width = 520, Height = 260, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen, FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var lbl = new System.Windows.Forms.Label { Text = title, Dock = System.Windows.Forms.DockStyle.Top, Height = 40, Padding = new System.Windows.Forms.Padding(8) };
        var box = new System.Windows.Forms.TextBox { Multiline = true, Dock = System.Windows.Forms.DockStyle.Fill, Text = "" };
        var hintLbl = new System.Windows.Forms.Label { Text = hint, Dock = System.Windows.Forms.DockStyle.Bottom, Height = 24, ForeColor = System.Drawing.Color.DimGray, Padding = new System.Windows.Forms.Padding(8, 0, 0, 0) };
        var ok = new System.Windows.Forms.Button { Text = "Draw plan", Dock = System.Windows.Forms.DockStyle.Bottom, Height = 32, DialogResult = System.Windows.Forms.DialogResult.OK };
        // The fill-docked text box goes in first so the label, hint and button claim their edges
        // before it fills the rest.
        form.Controls.Add(box); form.Controls.Add(lbl); form.Controls.Add(hintLbl); form.Controls.Add(ok);
        if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
        var s = box.Text.Trim();
        // A closed dialog gives null; an empty brief is null only when required, otherwise the
        // empty string lets the caller go on.
        return required && s.Length == 0 ? null : s;
    }
}

/// <summary>
/// Manual mode means Revit opens no transaction for the command; Insert starts its own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SketchCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "ZendeZo: pick a sketch, photo or plan image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.heic;*.bmp|All files|*.*",
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
        var brief = Flow.AskBrief("Anything the drafter should know? (optional)",
            "Sizes, rooms, wall thickness. Leave empty to draw the image as it is.", required: false);
        // Null only when the brief dialog was closed; an empty brief still drafts the image as it
        // is.
        if (brief == null) return Result.Cancelled;
        return Flow.Draft(data.Application.ActiveUIDocument, brief, dialog.FileName);
    }
}

[Transaction(TransactionMode.Manual)]
public class TextCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var brief = Flow.AskBrief("Describe the building",
            "e.g. 3-bedroom bungalow 12 x 9 m, open kitchen, 2 bathrooms", required: true);
        // Null covers both a closed dialog and an empty description, since the brief is required
        // here.
        if (brief == null) return Result.Cancelled;
        return Flow.Draft(data.Application.ActiveUIDocument, brief, null);
    }
}
