/*
 * Drives the AutoCAD host example end to end. Each test first sets up the account through User: a
 * new email, a sign-in, with or without a plan. It then feeds command lines and prompt answers to
 * Acad and checks the text the host printed. The tests cover the free design and its paywall,
 * inserting a plan as a block, the project list, the sign-in commands, and the alerts shown for
 * 402, 401 and Esc while waiting. Account state lives on the test server and in the stored
 * sign-in, so every test prepares its own account before running the host.
 */
using Xunit;
using ZendeZo.AutoCAD;
using ZendeZo.Core;
using AcadHost = Autodesk.AutoCAD.Host;

namespace ZendeZo.Tests;

public class AutoCadTests
{
    /// <summary>The host example with the plug-in, the command lines and answers typed at its prompt.</summary>
    private static string Acad(string typed, string units = "m")
        => User.Console(typed, () => AcadHost.Main(new[] { "--insunits", units, typeof(Commands).Assembly.Location }));

    [Fact]
    public void Load_GreetsWithTheCommands()
        => Assert.Contains("Commands: SKETCH2CAD (image to DWG), AIPLAN (text to CAD), ZENDEZO (dialog), ZENDEZOOPEN", Acad(""));

    [Fact]
    public void AiPlan_RefusesADescriptionWithoutWords_AndSendsNothing()
    {
        var client = User.SignedIn();
        // "12 x 9" has numbers but no words, so the command refuses before any request. The empty
        // session list on the server confirms that nothing was drafted.
        Assert.Contains("Nothing was sent.", Acad("AIPLAN\n12 x 9\n"));
        Assert.Empty(client.SessionsAsync().Result);
    }

    [Fact]
    public void AiPlan_SignsInDraftsTheFreeDesign_AndEndsAtThePaywall()
    {
        // A fresh email with no sign-in, so the command itself has to sign in before it drafts.
        User.NewEmail();
        var output = Acad("AIPLAN\n3-bedroom bungalow 12 x 9 m, open kitchen, 2 baths\n");
        Assert.Contains("This is your free design.", output);
        Assert.Contains("\n  Outer walls 12 x 9 m", output);
        // The blank second line and the eight-space indent of the alert are matched exactly, so a
        // change to the alert layout fails this assertion.
        Assert.Contains("[Alert] ZendeZo\n        \n        Files of a free design come with any plan.", output);
        // Without a plan no block is made, so no block listing appears in the output.
        Assert.DoesNotContain("Block ", output);
    }

    [Fact]
    public void Sketch2Cad_SendsTheImage_AndEndsAtThePaywall()
    {
        User.SignedIn();
        var output = Acad($"SKETCH2CAD\n{User.Png(400, 300)}\n\n");
        Assert.Contains("Sending sketch.png to the ZendeZo drafter", output);
        Assert.Contains("Outer walls 12 x 9 m", output);
        Assert.Contains("Files of a free design come with any plan.", output);
    }

    [Fact]
    public void WithAPlan_ThePlanGoesInAsABlockWithItsLayers_ScaledToMillimetres_AndExplodedOnYes()
    {
        User.SignedIn(plan: true);
        // With insunits mm the 12 x 9 m studio is drawn 12000 x 9000 units. 5000,0 answers the
        // insertion point and Yes explodes the block.
        var output = Acad("AIPLAN\nStudio 12 x 9 m, one room\n5000,0\nYes\n", "mm");
        // The same per-layer entity counts must appear in the block definition and again in model
        // space once the block is exploded.
        var block = output.Substring(output.IndexOf("Block ZendeZo_studio_12_x_9_m_v1:"));
        var model = block.Substring(block.IndexOf("Model space:"));
        foreach (var layer in new[] { "A-ANNO-DIMS: 4 DBText", "A-DOOR: 1 Line", "A-GLAZ: 3 Line", "A-WALL: 8 Line" })
        {
            Assert.Contains(layer, block);
            Assert.Contains(layer, model);
        }
        // The walls span 5000 to 17000 by 0 to 9000, and the extents reach 700 further on every
        // side: 4300 = 5000 − 700 and 9700 = 9000 + 700.
        Assert.Contains("extents (4300,-700) to (17700,9700)", model);
        // Exploding leaves the entities in model space, so no block reference remains.
        Assert.DoesNotContain("block reference", model);
        Assert.Contains("Inserted \"Studio 12 x 9 m\" (version 1) as entities", output);
        Assert.Contains("Command: _.ZOOM _E", output);
    }

    [Fact]
    public void ZendeZoOpen_ListsTheProjects_InsertsThePick_AndASecondBlockGets_2()
    {
        var client = User.SignedIn(plan: true);
        // The finished project is made directly through the client, so the list has an entry
        // before the command runs.
        client.WaitAsync(client.StartDraftAsync("Cabin 6 x 4 m", null, "m").Result.Id, null).Wait();
        var output = Acad("ZENDEZOOPEN\n1\n\n\nZENDEZOOPEN\n\n\n\n");
        Assert.Contains("  1. Cabin 6 x 4 m  (v1)", output);
        Assert.Contains("block reference ZendeZo_cabin_6_x_4_m_v1 at (0,0,0) scale 1\n", output);
        // The block name is already defined after the first insert, so the second insert gets the
        // _2 suffix instead of reusing that definition.
        Assert.Contains("block reference ZendeZo_cabin_6_x_4_m_v1_2 at (0,0,0) scale 1\n", output);
    }

    [Fact]
    public void Login_Web_Logout()
    {
        var email = User.NewEmail();
        var output = Acad("ZENDEZOLOGIN\nZENDEZOWEB\nZENDEZOLOGOUT\n");
        Assert.Contains("Signed in to ZendeZo as " + email + ".", output);
        Assert.Contains("Signed out of ZendeZo on this computer.", output);
        Assert.DoesNotContain("[Alert]", output);
        // A fresh client under the same name also reports signed out, so logout removed the stored
        // sign-in and not only the plug-in's copy.
        Assert.False(new ZendeZoClient("Tests").SignedIn);
    }

    [Fact]
    public void Waiting_402AlertsTheUsedFreeDesign_401SignsOut_EscStopsWaiting()
    {
        var client = User.SignedIn();
        // Spends the free design so that the next draft is refused with 402.
        client.StartDraftAsync("Shed 3 x 2 m", null, "m").Wait();
        Assert.Contains("[Alert] ZendeZo\n        \n        You have used your free design.", Acad("AIPLAN\nGarage 6 x 3 m\n"));
        User.Server.GivePlan(User.Email);
        Assert.Contains("*Stopped waiting*", Acad("AIPLAN\nGarage 6 x 3 m\n\u001b\n"));
        User.ExpireSignIn();
        Assert.Contains("Your ZendeZo sign-in has expired.", Acad("AIPLAN\nGarage 6 x 3 m\n"));
        // The 401 also signs out the client made before the command, so SignedIn follows the
        // shared stored sign-in.
        Assert.False(client.SignedIn);
    }

    [Fact]
    public void ZendeZoDialog_RefusesAnEmptyForm_ThenDraftsTheDescription()
    {
        User.SignedIn();
        // The handler runs when the draft form opens. The first click with an empty brief raises a
        // ZendeZo message, which the nested handler dismisses with OK. The brief then goes into
        // the multiline box and is submitted.
        User.Answer(f => f is DraftForm, form =>
        {
            User.Answer(f => f.Text == "ZendeZo", message => User.Click(message, "OK"));
            User.Click(form, "Draw plan");
            User.All(form).OfType<System.Windows.Forms.TextBox>().First(t => t.Multiline).Text = "Loft 8 x 5 m";
            User.Click(form, "Draw plan");
        });
        var output = Acad("ZENDEZO\n");
        Assert.Contains("Sending your brief to the ZendeZo drafter", output);
        Assert.Contains("Outer walls 8 x 5 m", output);
    }
}
