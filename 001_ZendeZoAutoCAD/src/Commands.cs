using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ZendeZo.Core;

namespace ZendeZo.AutoCAD;

/// <summary>
/// The ZENDEZO commands. They wrap the shared <see cref="ZendeZoClient"/>, keep the command line alive
/// with progress lines while the cloud drafts (1-4 minutes), and insert the result as a block (optionally
/// exploded) with its layers (A-WALL, A-DOOR, A-GLAZ, A-FURN, A-ANNO-DIMS ...) intact.
/// If no DWG can be downloaded, the layered DXF goes in instead.
/// </summary>
public class Commands
{
    /// <summary>
    /// One client for every command, so sign-in state carries over between commands.
    /// </summary>
    internal static readonly ZendeZoClient Client = new("AutoCAD");

    private static Editor Ed => Application.DocumentManager.MdiActiveDocument.Editor;

    // ------------------------------------------------------------------ ZENDEZO / SKETCH2CAD / AIPLAN

    [CommandMethod("ZENDEZO", "ZENDEZO", CommandFlags.Modal)]
    public void ZendeZo() => Guard(() => Dialog());

    private void Dialog()
    {
        using var dialog = new DraftForm(DefaultUnits());
        if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK)
            return;
        Run(dialog.Brief, dialog.ImagePath, dialog.Units);
    }

    [CommandMethod("ZENDEZO", "SKETCH2CAD", CommandFlags.Modal)]
    public void Sketch2Cad() => Guard(() => FromImage());

    [CommandMethod("ZENDEZO", "IMAGE2DWG", CommandFlags.Modal)]
    public void Image2Dwg() => Guard(() => FromImage());

    private void FromImage()
    {
        var opts = new PromptOpenFileOptions("Select a sketch, photo or image of a floor plan")
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.webp;*.heic;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.heic;*.bmp|All files (*.*)|*.*",
            DialogCaption = "ZendeZo: pick a sketch or plan image",
        };
        var file = Ed.GetFileNameForOpen(opts);
        if (file.Status != PromptStatus.OK) return;

        var brief = Ed.GetString(new PromptStringOptions(
            "\nAnything the drafter should know (sizes, rooms, wall thickness)? <Enter for none>: ")
        { AllowSpaces = true });
        if (brief.Status != PromptStatus.OK) return;

        Run(brief.StringResult, file.StringResult, DefaultUnits());
    }

    [CommandMethod("ZENDEZO", "AIPLAN", CommandFlags.Modal)]
    public void AiPlan() => Guard(() => FromText());

    [CommandMethod("ZENDEZO", "TEXT2CAD", CommandFlags.Modal)]
    public void Text2Cad() => Guard(() => FromText());

    private void FromText()
    {
        var text = Ed.GetString(new PromptStringOptions(
            "\nDescribe the building (e.g. \"3-bedroom bungalow 12 x 9 m, open kitchen, 2 baths\"): ")
        { AllowSpaces = true });
        if (text.Status != PromptStatus.OK) return;
        // A null reply is treated as empty text.
        var brief = (text.StringResult ?? "").Trim();
        // Validate before anything is sent.
        if (!HasWords(brief))
        {
            Ed.WriteMessage("\nPlease describe the building in words, for example "
                + "\"3-bedroom bungalow 12 x 9 m, open kitchen, 2 bathrooms\". Nothing was sent.");
            return;
        }
        Run(brief, null, DefaultUnits());
    }

    /// <summary>At least three letters: a description in words, not just numbers.</summary>
    internal static bool HasWords(string? s)
        => s != null && System.Text.RegularExpressions.Regex.Matches(s, @"\p{L}").Count >= 3;

    /// <summary>Every command's failure path: tell the user what happened, never a raw stack.</summary>
    private static void Guard(System.Action body)
    {
        try { body(); }
        catch (System.OperationCanceledException) { TryWrite("\n*Cancel*"); }
        catch (System.Exception ex)
        {
            TryWrite("\nPlan Chat: " + ex.Message);
            // Alert is guarded separately so a failing dialog cannot escape Guard.
            try { Alert("Something went wrong: " + ex.Message
                + "\n\nPlease try again. If it keeps happening, write to support@cadhelp.example."); }
            catch { }
        }
    }

    private static void TryWrite(string msg)
    {
        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(msg); }
        catch { /* no document */ }
    }

    private static async System.Threading.Tasks.Task<string> SignIn()
    {
        await Client.SignInAsync().ConfigureAwait(false);
        return Client.Email ?? "";
    }

    private static bool EnsureSignedIn()
    {
        if (Client.SignedIn) return true;
        Ed.WriteMessage("\nSign in to ZendeZo: your browser opens. Sign in there and click \"Continue in AutoCAD\".");
        // An empty email still counts as signed in; only null means ESC or failure.
        return Pump(SignIn(), "Waiting for you to sign in in your browser (up to 5 minutes)") != null;
    }

    private static string DefaultUnits()
    {
        var u = Application.DocumentManager.MdiActiveDocument.Database.Insunits;
        // Inch and foot drawings ask for feet; every other unit, including undefined, asks for
        // metres.
        return u == UnitsValue.Inches || u == UnitsValue.Feet ? "ft" : "m";
    }

    private static void Run(string? brief, string? image, string units)
    {
        if (!EnsureSignedIn()) return;
        Ed.WriteMessage(image != null
            ? $"\nSending {System.IO.Path.GetFileName(image)} to the ZendeZo drafter..."
            : "\nSending your brief to the ZendeZo drafter...");

        var started = Pump(Client.StartDraftAsync(brief, image, units), null);
        if (started == null) return;
        if (started.Trial) Ed.WriteMessage("\nThis is your free design.");
        Ed.WriteMessage("\nDrawing... this takes 1 to 4 minutes. Press ESC to stop waiting (the drawing continues in your account).");

        var r = Pump(Client.WaitAsync(started.Id, Progress), "Drafting");
        // Null means ESC or a failure already alerted; the project link is shown in both cases.
        if (r == null)
        {
            Ed.WriteMessage("\nThe drawing keeps going in your account. Insert it later with ZENDEZOOPEN or open "
                + Pump(Client.ProjectUrlAsync(started.Id), null));
            return;
        }
        // Zero versions means the draft finished without producing a drawing.
        if (r.Versions == 0)
        {
            Alert((r.Error ?? "The drafter could not make a drawing from this. Any credits were refunded.")
                + "\n\nTip: a clearer photo, or a few words about size and rooms, helps.");
            return;
        }

        Insert(started.Id, r.Title, r.Versions);
    }

    /// <summary>Downloads the DWG (DXF fallback) and inserts it; ZENDEZOOPEN reuses it.</summary>
    private static void Insert(string id, string? title, int version)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        string folder = System.IO.Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.MyDocuments), "ZendeZo");
        // For example, "two-bed-flat-v3". The same title and version map to the same file names.
        string stem = Safe(title ?? "plan") + "-v" + version;
        string dwg = System.IO.Path.Combine(folder, stem + ".dwg");
        string dxf = System.IO.Path.Combine(folder, stem + ".dxf");

        string? local = null;
        try
        {
            // rethrow makes a failure reach the catch blocks below instead of ending quietly,
            // which is what enables the DXF fallback.
            Pump(Download(id, "plan.dwg", dwg), "Downloading the DWG", true);
            local = dwg;
        }
        catch (PaywallException paywall)
        {
            // Nothing is inserted here; the project opens in the browser instead.
            Alert(paywall.Message + "\n\nYour drawing is ready in ZendeZo: it opens in your browser now (3D view, changes by chat).");
            ZendeZoClient.OpenUrl(Pump(Client.ProjectUrlAsync(id), null));
            return;
        }
        catch (ZendeZoException)
        {
            // No DWG: the layered DXF goes in instead.
            if (Pump(Download(id, "plan.dxf", dxf), "Downloading the DXF") == null) return;
            local = dxf;
        }
        catch (System.OperationCanceledException) { return; }

        // Read the downloaded drawing (no host machinery) and copy its records in under one block name.
        string blockName;
        ObjectId blockId;
        using (doc.LockDocument())
        using (var temp = new Database(false, true))
        {
            try
            {
                if (local!.EndsWith(".dxf", System.StringComparison.OrdinalIgnoreCase))
                    temp.DxfIn(local, System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zendezo-dxfin.log"));
                else
                    temp.ReadDwgFile(local, FileOpenMode.OpenForReadAndAllShare, true, "");
                // Loads every object and releases the file, so the temp database is complete
                // before it is copied and disposed.
                temp.CloseInput(true);
            }
            catch (System.Exception ex)
            {
                Alert("The drawing could not be read: " + ex.Message + "\nIt is saved at " + local);
                return;
            }

            // For example, title "Two Bed Flat" at version 3 gives "ZendeZo_two_bed_flat_v3".
            blockName = UniqueBlockName(db, "ZendeZo_" + Safe(title ?? "plan").Replace('-', '_') + "_v" + version);
            // Copies the temp model space into a new block definition, bringing its layers with
            // it. The temp database is preserved, so it can still be disposed normally.
            blockId = db.Insert(blockName, temp, true);
        }

        var ask = Ed.GetPoint(new PromptPointOptions(
            "\nInsertion point for \"" + title + "\" <0,0>: ") { AllowNone = true });
        // On cancel the block definition stays in the drawing without a reference.
        if (ask.Status == PromptStatus.Cancel) { Ed.WriteMessage($"\nBlock {blockName} is defined; the files are in {folder}."); return; }
        // Enter without a point places the block at the origin.
        var pt = ask.Status == PromptStatus.OK ? ask.Value : Point3d.Origin;

        // The plan is in metres. In a millimetre drawing the factor is 1000, so a 45 m wall
        // becomes 45000 units. Undefined or unconvertible units give 1.
        double metres = MetresTo(db.Insunits);
        var explode = Ed.GetKeywords(new PromptKeywordOptions("\nExplode into editable entities? [Yes/No] <No>: ", "Yes No")
        { AllowNone = true });
        // Anything but an explicit Yes, including Enter, keeps it as a block.
        bool doExplode = explode.Status == PromptStatus.OK && explode.StringResult == "Yes";

        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var br = new BlockReference(pt, blockId) { ScaleFactors = new Scale3d(metres) };
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            if (doExplode)
            {
                // The block definition stays in the block table even after the reference is
                // erased.
                br.ExplodeToOwnerSpace();                       // entities keep their layers (A-WALL, A-DOOR, ...)
                br.Erase();
            }
            tr.Commit();
        }

        Ed.WriteMessage($"\nInserted \"{title}\" (version {version}){(doExplode ? " as entities" : " as block " + blockName)} with its layers (A-WALL, A-DOOR, A-GLAZ, A-FURN, A-ANNO-DIMS ...). Files: {folder}");
        Ed.WriteMessage("\nChange it by chat in your browser: ZENDEZOWEB. Insert a later version with ZENDEZOOPEN.");
        // Queued to run after this command ends. A failure is ignored because the insert is
        // already committed.
        try { doc.SendStringToExecute("_.ZOOM _E ", true, false, false); } catch { }
    }

    private static async System.Threading.Tasks.Task<string> Download(string id, string name, string path)
    {
        await Client.DownloadAsync(id, name, path).ConfigureAwait(false);
        return path;
    }

    /// <summary>Scale that converts the plan file's units to the document units (so 45 m lands as 45 m).</summary>
    private static double MetresTo(UnitsValue u)
    {
        if (u == UnitsValue.Undefined) return 1.0;
        try { return UnitsConverter.GetConversionFactor(UnitsValue.Meters, u); }
        catch { return 1.0; }
    }

    private static string UniqueBlockName(Database db, string name)
    {
        // Replaces characters not allowed in symbol names and caps the length at 200. Taken names
        // get a suffix: "ZendeZo_x_v1" becomes "ZendeZo_x_v1_2", then "_3".
        name = System.Text.RegularExpressions.Regex.Replace(name, @"[<>/\\"":;?*|,=`]", "_");
        if (name.Length > 200) name = name[..200];
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        string candidate = name;
        int n = 2;
        while (bt.Has(candidate)) { candidate = name + "_" + n; n++; }
        return candidate;
    }

    private static string Safe(string s)
    {
        // Lowercases the text and turns each run of other characters into one '-'. For example,
        // "Café Plan!" gives "caf-plan".
        s = System.Text.RegularExpressions.Regex.Replace(s.ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        // Trims again because the 48-character cut can end on '-'. An empty result becomes "plan".
        return s.Length == 0 ? "plan" : s[..System.Math.Min(s.Length, 48)].Trim('-');
    }

    // ------------------------------------------------------------------ ZENDEZOOPEN

    [CommandMethod("ZENDEZO", "ZENDEZOOPEN", CommandFlags.Modal)]
    public void Open() => Guard(OpenProject);

    private void OpenProject()
    {
        if (!EnsureSignedIn()) return;
        var sessions = Pump(Client.SessionsAsync(), "Loading your projects");
        if (sessions == null) return;
        if (sessions.Count == 0) { Ed.WriteMessage("\nNo drawings in your ZendeZo account yet. Use SKETCH2CAD or AIPLAN."); return; }

        // Only the first 20 projects are listed, in the order the service returns them.
        var shown = sessions.Take(20).ToList();
        for (int i = 0; i < shown.Count; i++)
            Ed.WriteMessage($"\n  {i + 1,2}. {MiniJson.Str(shown[i], "title") ?? "Untitled"}  (v{MiniJson.Num(shown[i], "versions")})");
        var pick = Ed.GetInteger(new PromptIntegerOptions($"\nProject to insert [1-{shown.Count}]: ")
        { LowerLimit = 1, UpperLimit = shown.Count, DefaultValue = 1, UseDefaultValue = true });
        if (pick.Status != PromptStatus.OK) return;
        // The prompt is 1-based and limited to the listed range.
        var s = shown[pick.Value - 1];
        Insert(MiniJson.Str(s, "id")!, MiniJson.Str(s, "title"), (int)MiniJson.Num(s, "versions"));
    }

    // ------------------------------------------------------------------ login / account

    [CommandMethod("ZENDEZO", "ZENDEZOLOGIN", CommandFlags.Modal)]
    public void Login() => Guard(SignInCommand);

    private void SignInCommand()
    {
        var email = Pump(SignIn(), "Waiting for you to sign in in your browser (up to 5 minutes)");
        if (email != null) Ed.WriteMessage("\nSigned in to ZendeZo as " + Client.Email + ".");
    }

    [CommandMethod("ZENDEZO", "ZENDEZOLOGOUT", CommandFlags.Modal)]
    public void Logout() => Guard(SignOutCommand);

    private void SignOutCommand()
    {
        Client.SignOut();
        Ed.WriteMessage("\nSigned out of ZendeZo on this computer.");
    }

    [CommandMethod("ZENDEZO", "ZENDEZOWEB", CommandFlags.Modal)]
    public void Web() => Guard(OpenWeb);

    private void OpenWeb()
    {
        var url = Pump(Client.ResolveBaseAsync(), null);
        if (url != null) ZendeZoClient.OpenUrl(url);
    }

    // ------------------------------------------------------------------ progress + UI helpers

    /// <summary>Progress lines from the worker thread, printed by the main thread.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines = new();

    private static void Progress(string line) => Lines.Enqueue(line);

    private static void Alert(string msg)
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("ZendeZo\n\n" + msg);
    }

    /// <summary>Runs an async task while the command line stays alive: prints its progress lines and
    /// stops waiting when the user presses ESC.</summary>
    private static T? Pump<T>(System.Threading.Tasks.Task<T> task, string? label, bool rethrow = false) where T : class
    {
        var ed = Ed;
        var start = System.DateTime.UtcNow;
        var lastHeartbeat = System.DateTime.UtcNow;
        if (label != null) ed.WriteMessage("\n" + label + "...");
        while (!task.IsCompleted)
        {
            // Pumps window messages so AutoCAD repaints and an ESC press reaches UserBreak while
            // the task runs.
            System.Windows.Forms.Application.DoEvents();
            while (Lines.TryDequeue(out var line)) ed.WriteMessage("\n  " + line);
            if (Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.UserBreak())
            {
                ed.WriteMessage("\n*Stopped waiting*");
                if (rethrow) throw new System.OperationCanceledException();
                return null;
            }
            // Long runs without progress lines: say we are still working, occasionally.
            if (label != null && (System.DateTime.UtcNow - lastHeartbeat).TotalSeconds > 15 && Lines.IsEmpty)
            {
                ed.WriteMessage($" {(int)(System.DateTime.UtcNow - start).TotalSeconds}s");
                lastHeartbeat = System.DateTime.UtcNow;
            }
            System.Threading.Thread.Sleep(50);
        }

        while (Lines.TryDequeue(out var rest)) ed.WriteMessage("\n  " + rest);
        if (task.Exception != null)
        {
            var inner = task.Exception.GetBaseException();
            // Other exceptions are wrapped with status 0, so the caller's ZendeZoException catch
            // also covers them.
            if (rethrow) throw inner is ZendeZoException x ? x : new ZendeZoException(inner.Message, 0);
            // 402 opens pricing. 401 clears the stored sign-in so the next command asks again.
            if (inner is ZendeZoException pw && pw.Status == 402)
            {
                Alert(pw.Message);
                ZendeZoClient.OpenUrl(Pump(Client.PricingUrlAsync(), null) ?? "https://cadhelp.example/pricing");
            }
            else if (inner is ZendeZoException pe && pe.Status == 401)
            {
                Client.SignOut();
                Alert("Your ZendeZo sign-in has expired. Run the command again to sign in.");
            }
            else Alert(inner is ZendeZoException pe2 ? pe2.Message : "Something went wrong: " + inner.Message);
            return null;
        }
        return task.Result;
    }
}
