/*
 * Drives the Revit host example with the plug-in assembly. Brief queues an answer for the ZendeZo
 * brief form, Revit runs the typed command names and prompt answers, and the assertions read the
 * elements the host prints. Lengths come back in feet, so metric plans are checked through
 * conversions such as 9 m = 29.528 ft. One test calls the private BuildWalls through reflection to
 * check how model JSON becomes walls, doors, windows and openings.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Xunit;
using ZendeZo.Core;
using ZendeZo.RevitPlugin;
using RevitHost = Autodesk.Revit.Host;

namespace ZendeZo.Tests;

public class RevitTests
{
    /// <summary>The host example with the plug-in, the command classes and answers typed at its prompt.</summary>
    private static string Revit(string typed, params string[] options)
        => User.Console(typed, () => RevitHost.Main(options.Concat(new[] { typeof(App).Assembly.Location }).ToArray()));

    /// <summary>
    /// Matches the form titled ZendeZo that has a Draw plan button, fills its first text box and
    /// submits. It must be queued before the command that shows the form.
    /// </summary>
    private static void Brief(string text) => User.Answer(
        f => f.Text == "ZendeZo" && User.All(f).Any(c => c.Text == "Draw plan"),
        form => { User.All(form).OfType<TextBox>().First().Text = text; User.Click(form, "Draw plan"); });

    [Fact]
    public void TextCommand_FreeDesign_BuildsWallsADoorAndWindows_WithoutTheDwg()
    {
        User.SignedIn();
        Brief("Two-bed flat 9 x 7 m");
        var output = Revit("TextCommand\n1\nESC\n");
        Assert.Contains("Inserted \"Two-bed flat 9 x 7 m\": 4 walls, 1 doors, 3 windows, 0 openings.", output);
        // The 9 x 7 m flat starts at the origin. 9 m is 29.528 ft, the door sits at its midpoint
        // of 14.764 ft, and the windows' 2.953 ft sill is 0.9 m.
        Assert.Contains("Wall (0,0,0) to (29.528,0,0), Generic - 200mm", output);
        Assert.Contains("Door Single-Flush 0915 x 2134mm at (14.764,0,0)", output);
        Assert.Equal(3, Regex.Matches(output, "Window Fixed 0915 x 1220mm .*, sill 2.953 ft").Count);
        // A free design brings no DWG, so nothing is imported.
        Assert.DoesNotContain("Import", output);
    }

    [Fact]
    public void SketchCommand_DraftsThePickedImage()
    {
        User.SignedIn();
        var png = User.Png(600, 300);
        User.Answer(f => f.Text == "ZendeZo: pick a sketch, photo or plan image", dialog =>
        {
            // Mono's dialog hangs when closed while its thumbnail thread still runs: let that finish.
            for (var until = DateTime.Now.AddSeconds(1); DateTime.Now < until; Thread.Sleep(20)) Application.DoEvents();
            // The editable combo box is the file name field. Typing the path there and clicking
            // Open picks the image.
            User.All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = png;
            User.Click(dialog, "Open");
        });
        // An empty brief is accepted here because the image itself is drafted.
        Brief("");
        var output = Revit("SketchCommand\n2\nESC\n");
        Assert.Contains("Inserted \"sketch.png\": 4 walls", output);
        // The 600 x 300 image comes back as a 12 x 6 m plan: 39.37 ft is 12 m and 19.685 ft is 6
        // m.
        Assert.Contains("Wall (39.37,0,0) to (39.37,19.685,0)", output);
    }

    [Fact]
    public void OpenCommand_RefusesCadOnlyForAFreeDesign_AndInsertsTheChosenProject()
    {
        var client = User.SignedIn();
        client.StartDraftAsync("Cottage", null, "m").Wait(); // fails: no size
        client.WaitAsync(client.StartDraftAsync("Barn 10 x 6 m", null, "m").Result.Id, null).Wait();
        // The project list opens once per run, so one Insert answer is queued for each of the two
        // runs.
        for (int i = 0; i < 2; i++) User.Answer(f => f.Text == "ZendeZo: my projects", form => User.Click(form, "Insert"));
        var output = Revit("OpenCommand\n3\n\nOpenCommand\n2\n\n");
        // Asking for the CAD files of the free design is refused and that run is cancelled. The
        // second run builds the barn.
        Assert.Contains("Files of a free design come with any plan. Walls, doors and windows can still be built", output);
        Assert.Contains("OpenCommand: Cancelled", output);
        Assert.Contains("Inserted \"Barn 10 x 6 m\": 4 walls", output);
    }

    [Fact]
    public void WithAPlan_TheDwgIsImportedAndMovedToThePickedPoint()
    {
        User.SignedIn(plan: true);
        Brief("Office 10 x 8 m");
        var output = Revit("TextCommand\n1\n10,20\n");
        // The picked point 10,20 offsets the plan: 42.808 = 10 + 32.808 ft, which is the 10 m
        // wall.
        Assert.Contains("Wall (10,20,0) to (42.808,20,0)", output);
        // With a plan the DWG is imported at the origin in metres and then moved by the same
        // offset.
        Assert.Contains("Import office-10-x-8-m-v1.dwg (Meter, Origin) moved by (10,20,0)", output);
        Assert.Contains("3 windows, 0 openings and the CAD drawing.", output);
    }

    [Fact]
    public void A3DView_IsRefusedBeforeAnySignIn()
    {
        User.NewEmail();
        Brief("Flat 9 x 7 m");
        // The 3d view is checked before anything else, so the command cancels and the new email is
        // never signed in.
        var output = Revit("TextCommand\n", "--view", "3d");
        Assert.Contains("Open a floor plan view first", output);
        Assert.Contains("TextCommand: Cancelled", output);
        Assert.False(new ZendeZoClient("Tests").SignedIn);
    }

    [Fact]
    public void AnImperialProject_DraftsInFeet()
    {
        User.SignedIn();
        Brief("Garage 30 x 20");
        // In an imperial project the bare numbers of the brief are taken as feet, so the 30 wide
        // garage gets a 30 ft wall.
        Assert.Contains("Wall (0,0,0) to (30,0,0)", Revit("TextCommand\n2\nESC\n", "--units", "imperial"));
    }

    [Fact]
    public void BuildWalls_TakesTheNearestWidth_KeepsWallIndicesPastACollapsedWall_AndSkipsBadOpenings()
    {
        var ui = RevitHost.Open(false, true);
        // Wall 0 is 5 m, wall 1 is only 0.01 m long and wall 2 is 4 m. The openings point to wall
        // 1, to a missing wall 7, to no wall, to wall 2 as an opening, and to wall 0 with no kind.
        var model = MiniJson.Parse("{\"walls\":[{\"a\":[0,0],\"b\":[5,0],\"t\":0.1},{\"a\":[5,0],\"b\":[5,0.01]},{\"a\":[5,0],\"b\":[5,4],\"t\":0.31}],"
            + "\"openings\":[{\"wall\":1,\"s0\":0,\"s1\":1,\"kind\":\"window\"},{\"wall\":7,\"s0\":1,\"s1\":2},{\"s0\":1,\"s1\":2},"
            + "{\"wall\":2,\"s0\":1,\"s1\":2,\"kind\":\"opening\"},{\"wall\":0,\"s0\":1,\"s1\":2}]}");
        var build = typeof(App).Assembly.GetType("ZendeZo.RevitPlugin.Flow").GetMethod("BuildWalls", BindingFlags.NonPublic | BindingFlags.Static);
        using var transaction = new Transaction(ui.Document, "test");
        transaction.Start();
        var counts = build.Invoke(null, new object[] { ui.Document, ((ViewPlan)ui.ActiveView).GenLevel, model!, XYZ.Zero });
        // The result is two walls, one door, no windows and one opening. The short wall 1 is
        // dropped and its window with it, and the openings without a valid wall are skipped.
        Assert.Equal((2, 1, 0, 1), ((int, int, int, int))counts);
        // The first eight elements belong to the opened document, so only the built ones are
        // listed.
        var elements = string.Join("\n", ui.Document.Elements.Skip(8).Select(e => e.Id.IntegerValue + ": " + e.Describe()));
        // Thickness 0.1 takes 100mm and 0.31 takes the nearest, 300mm. Index 2 still finds its
        // wall (id 10) even though wall 1 collapsed. The opening runs from 1 to 2 m (3.281 to
        // 6.562 ft) up to 7.874 ft. The opening with no kind becomes a door at 1.5 m, which is
        // 4.921 ft.
        Assert.Equal("9: Wall (0,0,0) to (16.404,0,0), Generic - 100mm\n10: Wall (16.404,0,0) to (16.404,13.123,0), Generic - 300mm\n"
            + "11: Opening in wall 10 from (16.404,3.281,0) to (16.404,6.562,7.874)\n12: Door Single-Flush 0915 x 2134mm at (4.921,0,0) in wall 9", elements);
    }

    [Fact]
    public void Login_Web_Logout()
    {
        var email = User.NewEmail();
        var output = Revit("LoginCommand\nWebCommand\nLogoutCommand\n");
        Assert.Contains("Signed in to ZendeZo as " + email, output);
        Assert.Contains("WebCommand: Succeeded", output);
        Assert.Contains("Signed out of ZendeZo on this computer.", output);
        // A fresh client reads the stored sign-in, so logout has to clear it.
        Assert.False(new ZendeZoClient("Tests").SignedIn);
    }

    [Fact]
    public void Waiting_402AlertsTheUsedFreeDesign_401SignsOut()
    {
        var client = User.SignedIn();
        client.StartDraftAsync("Shed 3 x 2 m", null, "m").Wait();
        Brief("Garage 6 x 3 m");
        Assert.Contains("[ZendeZo] You have used your free design. Choose a plan to keep drawing.", Revit("TextCommand\n"));
        User.ExpireSignIn();
        Brief("Garage 6 x 3 m");
        Assert.Contains("[ZendeZo] Your sign-in has expired. Please sign in again.", Revit("TextCommand\n"));
        // The 401 also clears the sign-in seen by the client made before the command.
        Assert.False(client.SignedIn);
    }
}
