/*
 * Four Revit commands built on the shared Flow helper and its Client. The first fetches the
 * account's saved drawings, shows them in a WinForms picker and inserts the chosen one into the
 * active document. The second resolves a base URL and opens it in the browser, and the last two
 * manage sign-in state. A user backing out of a prompt ends a command as Cancelled rather than
 * Failed.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZendeZo.Core;

namespace ZendeZo.RevitPlugin
{
    // ---------------- Open an existing drawing from your account ----------------
    [Transaction(TransactionMode.Manual)]
    public class OpenCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Sign-in must succeed before the session list can be fetched; a declined sign-in ends
            // the command as Cancelled.
            if (!Flow.EnsureSignedIn()) return Result.Cancelled;

            // Flow.Wait runs the async fetch under the given caption; a null result is treated as
            // a failed load just below.
            var sessions = Flow.Wait(
                "Loading your projects",
                async log => await Flow.Client.SessionsAsync().ConfigureAwait(false));
            if (sessions == null) return Result.Failed;

            if (sessions.Count == 0)
            {
                Flow.Alert("No drawings in your ZendeZo account yet. Use Sketch to Revit or Text to Revit.");
                return Result.Cancelled;
            }

            // Plain WinForms picker (no XAML).
            using (var form = new Form())
            {
                form.Text = "ZendeZo: my projects";
                form.Width = 520;
                form.Height = 420;
                form.StartPosition = FormStartPosition.CenterScreen;
                var list = new ListBox { Dock = DockStyle.Fill };
                // Rows are added in the same order as sessions, so the selected index maps
                // straight back to the matching session when Insert is pressed.
                foreach (var s in sessions)
                    list.Items.Add($"{MiniJson.Str(s, "title") ?? "Untitled"}  (v{MiniJson.Num(s, "versions", 0)})");
                // Preselecting row 0 is valid only because the empty list has already returned.
                list.SelectedIndex = 0;

                // Setting DialogResult lets a click close the form with OK; closing it any other
                // way yields Cancelled.
                var insert = new Button { Text = "Insert", Dock = DockStyle.Bottom, Height = 32, DialogResult = DialogResult.OK };
                form.Controls.Add(list);
                form.Controls.Add(insert);

                if (form.ShowDialog() != DialogResult.OK || list.SelectedIndex < 0)
                    return Result.Cancelled;

                var pick = sessions[list.SelectedIndex];
                // Id and title are asserted non-null, and the numeric version count is cast to
                // int.
                return Flow.Insert(
                    data.Application.ActiveUIDocument,
                    MiniJson.Str(pick, "id")!,
                    MiniJson.Str(pick, "title")!,
                    (int)MiniJson.Num(pick, "versions", 0));
            }
        }
    }

    // ---------------- Open ZendeZo in the browser ----------------
    [Transaction(TransactionMode.Manual)]
    public class WebCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var url = Flow.Wait(
                "Opening ZendeZo",
                async log => await Flow.Client.ResolveBaseAsync().ConfigureAwait(false));
            // If the URL cannot be resolved, no browser opens, yet the command still reports
            // success.
            if (url != null) ZendeZoClient.OpenUrl(url);
            return Result.Succeeded;
        }
    }

    // ---------------- Sign in ----------------
    [Transaction(TransactionMode.Manual)]
    public class LoginCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Clearing the stored sign-in first means EnsureSignedIn starts from a signed-out
            // state.
            Flow.Client.SignOut();               // force a fresh sign-in
            if (!Flow.EnsureSignedIn()) return Result.Cancelled;
            Flow.Alert("Signed in to ZendeZo as " + Flow.Client.Email);
            return Result.Succeeded;
        }
    }

    // ---------------- Sign out ----------------
    [Transaction(TransactionMode.Manual)]
    public class LogoutCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Flow.Client.SignOut();
            Flow.Alert("Signed out of ZendeZo on this computer.");
            return Result.Succeeded;
        }
    }
}
