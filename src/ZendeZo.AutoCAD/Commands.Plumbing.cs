/*
 * Connects AutoCAD commands to the remote drafting service: it signs the user in, starts a draft,
 * waits for it, downloads the result and inserts it into the current drawing. Every wait on the
 * service goes through Pump, which keeps the UI thread responsive while a task runs. Pump also
 * prints the progress lines that the worker thread puts into the shared Lines queue, and it turns
 * failures into alerts or exceptions. Run sets the order: sign in, start the draft, wait, then
 * Insert, which falls back from DWG to DXF before it builds a block and places it.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using DwgDatabase = Autodesk.AutoCAD.DatabaseServices.Database;
using WinForms = System.Windows.Forms;
using ZendeZo.Core;

namespace ZendeZo.AutoCAD;

public partial class Commands
{
    /// <summary>Progress lines from the worker thread, printed by the main thread.</summary>
    private static readonly ConcurrentQueue<string> Lines = new();

    /// <summary>
    /// Looked up on each access, so it always follows whichever document is active at that moment.
    /// </summary>
    private static Editor Ed => AcadApplication.DocumentManager.MdiActiveDocument.Editor;

    // --------------------------------------------------------------- plumbing

    private static async Task<string> SignIn()
    {
        await Client.SignInAsync().ConfigureAwait(false);
        // A successful sign-in always returns a non-null string, so Pump's null result can only
        // mean failure or that the user stopped waiting.
        return Client.Email ?? "";
    }

    private static bool EnsureSignedIn()
    {
        if (Client.SignedIn) return true;
        Ed.WriteMessage("\nSign in to ZendeZo: your browser opens. Sign in there and click \"Continue in AutoCAD\".");
        return Pump(SignIn(), "Waiting for you to sign in in your browser (up to 5 minutes)") != null;
    }

    private static string DefaultUnits()
    {
        // Only inch and foot drawings ask the service for feet; every other unit, including
        // Undefined, asks for metres.
        return Ed.Document.Database.Insunits switch
        {
            UnitsValue.Inches or UnitsValue.Feet => "ft",
            _ => "m"
        };
    }

    private static void Run(string brief, string? image, string units)
    {
        if (!EnsureSignedIn()) return;

        Ed.WriteMessage(image == null
            ? "\nSending your brief to the ZendeZo drafter..."
            : "\nSending " + Path.GetFileName(image) + " to the ZendeZo drafter...");
        // A null result means the alert has already been shown, or the user pressed Escape.
        var start = Pump(Client.StartDraftAsync(brief, image, units), null);
        if (start == null) return;
        if (start.Trial) Ed.WriteMessage("\nThis is your free design.");

        Ed.WriteMessage("\nDrawing... this takes 1 to 4 minutes. Press ESC to stop waiting " +
                        "(the drawing continues in your account).");
        // Progress runs on a worker thread and only enqueues lines; Pump prints them here on the
        // main thread.
        var result = Pump(Client.WaitAsync(start.Id, Progress), "Drafting");
        if (result == null)
        {
            Ed.WriteMessage("\nThe drawing keeps going in your account. Insert it later with " +
                            "ZENDEZOOPEN or open " + Pump(Client.ProjectUrlAsync(start.Id), null));
            return;
        }
        if (result.Versions == 0)
        {
            Alert((result.Error ?? "The drafter could not make a drawing from this. Any credits were refunded.") +
                  "\n\nTip: a clearer photo, or a few words about size and rooms, helps.");
            return;
        }
        // The version count is used as the version number, which names the files and the block.
        Insert(start.Id, result.Title, result.Versions);
    }

    // ------------------------------------------------------------- AutoCAD side

    /// <summary>
    /// Downloads the drawing and inserts it as a block named after the project. A .dwg
    /// becomes one block reference (one click selects the drawing), explodable for
    /// editing; a DXF fallback is imported the same way. Layers keep their names either
    /// way.
    /// </summary>
    private static void Insert(string id, string title, int version)
    {
        var doc = AcadApplication.DocumentManager.MdiActiveDocument;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZendeZo");
        var baseName = Safe(title ?? "plan") + "-v" + version;
        var dwgPath = Path.Combine(folder, baseName + ".dwg");
        var dxfPath = Path.Combine(folder, baseName + ".dxf");

        string local;
        // With rethrow set, any failure arrives as an exception, so a paywall, another service
        // error and Escape each take a different branch below.
        try { Pump(Download(id, "plan.dwg", dwgPath), "Downloading the DWG", true); local = dwgPath; }
        catch (PaywallException ex)
        {
            Alert(ex.Message + "\n\nYour drawing is ready in ZendeZo: it opens in your browser " +
                                "now (3D view, changes by chat).");
            ZendeZoClient.OpenUrl(Pump(Client.ProjectUrlAsync(id), null)!);
            return;
        }
        catch (ZendeZoException)
        {
            // The fallback uses the plain Pump, so a failed DXF download has already shown its
            // alert and only needs to return.
            if (Pump(Download(id, "plan.dxf", dxfPath), "Downloading the DXF") == null) return;
            local = dxfPath;
        }
        catch (OperationCanceledException) { return; }

        // Open the downloaded drawing in a scratch database and insert its model space
        // as a named block of this one.
        var db = doc.Database;
        string blockName;
        ObjectId blockId;
        // Changes to the document's database are made under the document lock.
        using (doc.LockDocument())
        using (var src = new DwgDatabase(false, true))
        {
            try
            {
                if (local.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
                    src.DxfIn(local, Path.Combine(Path.GetTempPath(), "zendezo-dxfin.log"));
                else
                    src.ReadDwgFile(local, FileOpenMode.OpenForReadAndAllShare, true, "");
                // Reads every object into the scratch database and releases the file before its
                // content is copied.
                src.CloseInput(true);
            }
            catch (System.Exception ex)
            {
                Alert("The drawing could not be read: " + ex.Message + "\nIt is saved at " + local);
                return;
            }
            blockName = UniqueBlockName(db, "ZendeZo_" + Safe(title ?? "plan").Replace('-', '_') + "_v" + version);
            // Copies the scratch database's model space into a new block definition here, under
            // the unique name.
            blockId = db.Insert(blockName, src, true);
        }

        // The prompt runs outside the lock. Enter (None) places the drawing at the origin; Cancel
        // leaves the block defined but unplaced.
        var ins = Ed.GetPoint(new PromptPointOptions($"\nInsertion point for \"{title}\" <0,0>: ")
        { AllowNone = true });
        if (ins.Status == PromptStatus.Cancel)
        {
            Ed.WriteMessage($"\nBlock {blockName} is defined; the files are in {folder}.");
            return;
        }
        var point = ins.Status == PromptStatus.OK ? ins.Value : Point3d.Origin;

        // The downloaded drawing is in metres; scale it to this drawing's units.
        double scale = MetresTo(db.Insunits);

        var explode = Ed.GetKeywords(new PromptKeywordOptions(
            "\nExplode into editable entities? [Yes/No] <No>: ", "Yes No") { AllowNone = true });
        // Enter or Cancel both count as No.
        bool doExplode = explode.Status == PromptStatus.OK && explode.StringResult == "Yes";

        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // Uniform scale from metres. For example, a millimetre drawing gets 1000, so a 5 m
            // wall becomes 5000 units.
            var br = new BlockReference(point, blockId) { ScaleFactors = new Scale3d(scale) };
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            if (doExplode)
            {
                // The exploded entities go into the current space; the block definition stays in
                // the block table after the reference is erased.
                br.ExplodeToOwnerSpace();
                br.Erase();
            }
            tr.Commit();
        }

        Ed.WriteMessage($"\nInserted \"{title}\" (version {version}){(doExplode ? " as entities" : " as block " + blockName)} " +
                        $"with its layers (A-WALL, A-DOOR, A-GLAZ, A-FURN, A-ANNO-DIMS ...). Files: {folder}");
        Ed.WriteMessage("\nChange it by chat in your browser: ZENDEZOWEB. Insert a later version with ZENDEZOOPEN.");

        // Zoom to the new drawing.
        try { doc.SendStringToExecute("_.ZOOM _E ", true, false, false); } catch { }
    }

    /// <summary>
    /// Returns the path so the download can go through Pump, whose result must be a reference type.
    /// </summary>
    private static async Task<string> Download(string id, string name, string path)
    {
        await Client.DownloadAsync(id, name, path).ConfigureAwait(false);
        return path;
    }

    private static double MetresTo(UnitsValue u)
    {
        // For example, Millimeters yields 1000 and Feet about 3.28; a unit the converter rejects
        // also falls back to 1.
        if (u == UnitsValue.Undefined) return 1.0; // no unit set: keep the drawing's coordinates as-is
        try { return UnitsConverter.GetConversionFactor(UnitsValue.Meters, u); }
        catch { return 1.0; }
    }

    private static string UniqueBlockName(DwgDatabase db, string name)
    {
        // Swaps out the characters that the regex rejects for AutoCAD symbol names, then caps the
        // length at 200.
        name = Regex.Replace(name, "[<>/\\\\\":;?*|,=`]", "_");
        if (name.Length > 200) name = name[..200];
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var candidate = name;
        var n = 2;
        // A taken name gets a counter suffix, e.g. "ZendeZo_house_v2" then "ZendeZo_house_v2_2",
        // "_3".
        while (table.Has(candidate)) { candidate = name + "_" + n; n++; }
        return candidate;
    }

    private static string Safe(string s)
    {
        // Runs of anything other than a-z and 0-9 become one hyphen. For example, "My House #2"
        // becomes "my-house-2".
        s = Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        // An empty result becomes "plan"; the 48-character cut is trimmed again so that it cannot
        // end in a hyphen.
        return s.Length == 0 ? "plan" : (s.Length > 48 ? s[..48].Trim('-') : s);
    }

    /// <summary>
    /// ConcurrentQueue lets the worker thread add lines while the main thread drains them.
    /// </summary>
    private static void Progress(string line) => Lines.Enqueue(line);

    /// <summary>
    /// Every alert is shown under the same heading.
    /// </summary>
    private static void Alert(string msg) =>
        AcadApplication.ShowAlertDialog("ZendeZo\n\n" + msg);

    /// <summary>
    /// Waits for the task on the UI thread while staying responsive: window messages are
    /// processed (dragging, Escape, clicking another window all work) and progress lines
    /// stream to the AutoCAD command line. Returns null if the task failed (alert already
    /// shown) or the user stopped waiting; with rethrow, both throw instead.
    /// </summary>
    private static T? Pump<T>(Task<T> task, string? label, bool rethrow = false) where T : class
    {
        // Captured once, so all output from this wait goes to the editor that was active when it
        // began.
        var ed = Ed;
        var started = DateTime.UtcNow;
        var lastTick = DateTime.UtcNow;
        if (label != null) ed.WriteMessage("\n" + label + "...");
        while (!task.IsCompleted)
        {
            // DoEvents processes window messages, so the user can move, click and press Escape
            // during the wait.
            WinForms.Application.DoEvents();
            while (Lines.TryDequeue(out var line)) ed.WriteMessage("\n  " + line);
            // UserBreak reports Escape. The task itself keeps running; only the waiting stops.
            if (HostApplicationServices.Current.UserBreak())
            {
                ed.WriteMessage("\n*Stopped waiting*");
                if (rethrow) throw new OperationCanceledException();
                return null;
            }
            // Shows elapsed seconds, such as " 30s", at most every 15 seconds and only while no
            // progress lines are arriving.
            if (label != null && (DateTime.UtcNow - lastTick).TotalSeconds > 15 && Lines.IsEmpty)
            {
                ed.WriteMessage($" {(int)(DateTime.UtcNow - started).TotalSeconds}s");
                lastTick = DateTime.UtcNow;
            }
            Thread.Sleep(50);
        }
        while (Lines.TryDequeue(out var line)) ed.WriteMessage("\n  " + line);

        // Drains lines that arrived after the last poll, so the final progress still prints before
        // any error.
        if (task.Exception != null)
        {
            var ex = task.Exception.GetBaseException();
            // With rethrow, callers get a ZendeZoException (status 0 for other failures) so one
            // catch can route them to the DXF fallback.
            if (rethrow) throw ex is ZendeZoException ? ex : new ZendeZoException(ex.Message, 0);
            // A 402 error shows its message and then opens the pricing page, using a nested Pump
            // to get that address.
            if (ex is ZendeZoException { Status: 402 })
            {
                Alert(ex.Message);
                ZendeZoClient.OpenUrl(Pump(Client.PricingUrlAsync(), null) ?? "https://zendezo.example/pricing");
            }
            else if (ex is ZendeZoException { Status: 401 })
            {
                // On 401 the saved sign-in is cleared, so EnsureSignedIn starts a new browser
                // sign-in the next time a command runs.
                Client.SignOut();
                Alert("Your ZendeZo sign-in has expired. Run the command again to sign in.");
            }
            else
                Alert(ex is ZendeZoException ? ex.Message : "Something went wrong: " + ex.Message);
            return null;
        }
        return task.Result;
    }
}
