/*
 * Tests the shared client and the JSON reader without any CAD host. It covers signing in, starting
 * a draft and waiting for it, the free-design rules the test server enforces, downloads held
 * behind the paywall, and how MiniJson parses and writes. Async calls are blocked on with Result
 * or Wait, so their failures arrive wrapped in AggregateException.
 */
using Xunit;
using ZendeZo.Core;

namespace ZendeZo.Tests;

public class CoreTests
{
    /// <summary>
    /// Task.Wait wraps the task's exception in an AggregateException. This helper returns the inner
    /// exception so tests can check its type and status.
    /// </summary>
    private static Exception Failure(Task task) => Assert.Throws<AggregateException>(task.Wait).InnerException!;

    [Fact]
    public void Client_SignsIn_DraftsTheFreeDesign_AndKeepsItsFilesBehindThePaywallUntilAPlan()
    {
        var client = User.SignedIn();
        Assert.Equal(User.Email, client.Email);
        var start = client.StartDraftAsync("Two-bed flat 9 x 7 m, south garden", null, "m").Result;
        Assert.True(start.Trial);
        var lines = new List<string>();
        // WaitAsync hands each progress line to the callback, and lines.Add keeps them in order.
        var result = client.WaitAsync(start.Id, lines.Add).Result;
        // The title is the brief up to its comma. One version exists and no error is set.
        Assert.Equal(("Two-bed flat 9 x 7 m", 1, null), (result.Title, result.Versions, result.Error));
        Assert.Equal(new[] { "Reading your brief", "Outer walls 9 x 7 m", "One door, a window on each other wall", "Writing plan.dwg and plan.dxf" }, lines);
        Assert.Equal(start.Id, MiniJson.Str(client.SessionsAsync().Result.Single(), "id"));
        Assert.Equal(4, MiniJson.Arr(client.ModelAsync(start.Id).Result, "walls")!.Count);

        // A new folder under the temp path keeps repeated runs from clashing.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "plan.dwg");
        // Before a plan is held, the download fails with PaywallException and a second draft is
        // refused with status 402.
        Assert.IsType<PaywallException>(Failure(client.DownloadAsync(start.Id, "plan.dwg", path)));
        var refused = Assert.IsType<ZendeZoException>(Failure(client.StartDraftAsync("Shed 3 x 2 m", null, "m")));
        Assert.Equal((402, "You have used your free design. Choose a plan to keep drawing."), (refused.Status, refused.Message));

        User.Server.GivePlan(User.Email);
        // After GivePlan the same download succeeds, the file holds the A-WALL layer, and new
        // drafts are no longer trials.
        client.DownloadAsync(start.Id, "plan.dwg", path).Wait();
        Assert.Contains("A-WALL", File.ReadAllText(path));
        Assert.False(client.StartDraftAsync("Shed 3 x 2 m", null, "m").Result.Trial);
        Assert.Equal(User.Server.Base + "/projects/" + start.Id, client.ProjectUrlAsync(start.Id).Result);
        Assert.Equal(User.Server.Base + "/pricing", client.PricingUrlAsync().Result);
    }

    [Fact]
    public void DraftWithoutASize_FailsWithNoVersions_AndLeavesTheFreeDesign()
    {
        var client = User.SignedIn();
        // Without a size the draft ends with zero versions and an error. The free design stays
        // unused, so the next draft is still a trial.
        var result = client.WaitAsync(client.StartDraftAsync("A cosy cottage", null, "m").Result.Id, null).Result;
        Assert.Equal(0, result.Versions);
        Assert.StartsWith("No size was found", result.Error);
        Assert.True(client.StartDraftAsync("Cottage 8 x 6 m", null, "m").Result.Trial);
    }

    [Fact]
    public void WithoutASignIn_TheServiceAnswers401()
    {
        var client = User.SignedIn();
        client.SignOut();
        Assert.False(client.SignedIn);
        Assert.Equal(401, Assert.IsType<ZendeZoException>(Failure(client.SessionsAsync())).Status);
    }

    [Fact]
    public void MiniJson_ReadsAndWritesTheServicesJson()
    {
        var obj = (Dictionary<string, object?>)MiniJson.Parse(" {\"s\":\"a\\\"b\\u00e9\\n\", \"n\":-1.5e2,\"t\":true,\"z\":null,\"l\":[1,[2],{}]} ")!;
        Assert.Equal("a\"b\u00e9\n", MiniJson.Str(obj, "s"));
        // The typed getters do not convert. Str on a number gives null, Num on a string gives 0
        // and Arr on a string gives null. A missing key, or an index past the end, gives the
        // default.
        Assert.Null(MiniJson.Str(obj, "n"));
        Assert.Equal(-150, MiniJson.Num(obj, "n"));
        Assert.Equal(0, MiniJson.Num(obj, "s"));
        Assert.Equal(7, MiniJson.Num(obj, "missing", 7));
        Assert.Null(MiniJson.Arr(obj, "s"));
        var list = MiniJson.Arr(obj, "l")!;
        Assert.Equal((1, 0), (MiniJson.Num(list, 0), MiniJson.Num(list, 5)));
        Assert.Equal("{\"s\":\"a\\\"b\u00e9\\u000a\",\"n\":-150,\"t\":true,\"z\":null,\"l\":[1,[2],{}]}", MiniJson.Write(obj));
        // Each input is cut short, has a trailing comma, lacks a colon or has text after the
        // value, so Parse throws FormatException.
        foreach (var bad in new[] { "{\"a\":1", "[1,]", "tru", "{\"a\" 1}", "1 2", "\"open" })
            Assert.Throws<FormatException>(() => MiniJson.Parse(bad));
    }
}
