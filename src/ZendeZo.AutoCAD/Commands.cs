/*
 * Turns user input into drafting requests: a dialog, a picked image with an optional brief, or a
 * typed description, all handed to Run, or a chosen saved project handed to Insert. Every command
 * entry point goes through Guard, so cancellation prints *Cancel* and any other exception becomes
 * a command-line message plus an alert rather than escaping to the host. Calls to the shared
 * client go through Pump, and a null result ends the command quietly.
 */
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
public partial class Commands
{
    /// <summary>
    /// A single static instance serves every command instance, so SignOut in ZENDEZOLOGOUT and the
    /// Email read after ZENDEZOLOGIN act on the same object.
    /// </summary>
    internal static readonly ZendeZoClient Client = new("AutoCAD");

    // ------------------------------------------------------------------ ZENDEZO / SKETCH2CAD / AIPLAN

    [CommandMethod("ZENDEZO", "ZENDEZO", CommandFlags.Modal)]
    public void ZendeZo() => Guard(() => Dialog());

    private void Dialog()
    {
        // The using declaration disposes the form after this method returns, whether or not the
        // user pressed OK.
        using var dialog = new DraftForm(DefaultUnits());
        // Any result other than OK, including closing the window, ends the command before anything
        // is sent.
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
        // The second filter entry allows any file, so this prompt does not enforce an image
        // extension.
        var opts = new PromptOpenFileOptions("Select a sketch, photo or image of a floor plan")
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.webp;*.heic;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.heic;*.bmp|All files (*.*)|*.*",
            DialogCaption = "ZendeZo: pick a sketch or plan image",
        };
        var file = Ed.GetFileNameForOpen(opts);
        // A cancelled file prompt returns silently and does not go on to ask for a brief.
        if (file.Status != PromptStatus.OK) return;

        // An empty brief is accepted here, unlike FromText, because the image carries the request.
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
        // The ?? "" means Trim and HasWords always receive a string, even if StringResult is null.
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
        // Cancellation is caught before the general handler, so it prints only *Cancel* and shows
        // no alert.
        try { body(); }
        catch (System.OperationCanceledException) { TryWrite("\n*Cancel*"); }
        catch (System.Exception ex)
        {
            TryWrite("\nPlan Chat: " + ex.Message);
            // The alert has its own try so that a failure to show it cannot escape Guard.
            try { Alert("Something went wrong: " + ex.Message
                + "\n\nPlease try again. If it keeps happening, write to support@cadhelp.example."); }
            catch { }
        }
    }

    private static void TryWrite(string msg)
    {
        // The ?. skips writing when there is no active document, and the catch absorbs any other
        // failure.
        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(msg); }
        catch { /* no document */ }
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

        // Only the first 20 projects are listed. Numbers are 1-based, so typing 3 selects
        // shown[2].
        var shown = sessions.Take(20).ToList();
        for (int i = 0; i < shown.Count; i++)
            Ed.WriteMessage($"\n  {i + 1,2}. {MiniJson.Str(shown[i], "title") ?? "Untitled"}  (v{MiniJson.Num(shown[i], "versions")})");
        // The limits keep the pick inside the list, and pressing Enter takes project 1.
        var pick = Ed.GetInteger(new PromptIntegerOptions($"\nProject to insert [1-{shown.Count}]: ")
        { LowerLimit = 1, UpperLimit = shown.Count, DefaultValue = 1, UseDefaultValue = true });
        if (pick.Status != PromptStatus.OK) return;
        var s = shown[pick.Value - 1];
        // The id is assumed to be present. The version count is truncated to an int by the cast.
        Insert(MiniJson.Str(s, "id")!, MiniJson.Str(s, "title"), (int)MiniJson.Num(s, "versions"));
    }

    // ------------------------------------------------------------------ login / account

    [CommandMethod("ZENDEZO", "ZENDEZOLOGIN", CommandFlags.Modal)]
    public void Login() => Guard(SignInCommand);

    private void SignInCommand()
    {
        // The returned value is used only as a success test; the message reads the address from
        // Client.Email.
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
}
