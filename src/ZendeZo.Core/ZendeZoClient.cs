/*
 * Speaks to the ZendeZo service. Every request passes through Call, which prefixes the base
 * address, adds the stored bearer token when asked, and turns an error status into a
 * ZendeZoException or PaywallException; Json then parses the body with MiniJson. The sign-in file
 * is read again on every use, so a sign-in or sign-out shows in the very next call without any
 * reload. A draft begins with StartDraftAsync and is followed with WaitAsync until it leaves
 * "drafting".
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace ZendeZo.Core;

/// <summary>An error the service answered: its text for the user and the HTTP status (0: no answer).</summary>
public class ZendeZoException : Exception
{
    public int Status { get; }

    public ZendeZoException(string message, int status) : base(message) => Status = status;
}

/// <summary>402 with "paywall": the files of a free design come with a plan.</summary>
public class PaywallException : ZendeZoException
{
    public PaywallException(string message) : base(message, 402) { }
}

public class DraftStart
{
    public string Id { get; set; } = "";
    public bool Trial { get; set; }
}

public class DraftResult
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public int Versions { get; set; }
    public string? Error { get; set; }
}

/// <summary>The ZendeZo cloud drafter over HTTPS and JSON. The sign-in lives in one file, so it is shared
/// by every client, command and host on this computer. Every await uses ConfigureAwait(false): the
/// plug-ins block on the UI thread while a call runs.</summary>
public class ZendeZoClient
{
    private static readonly HttpClient Http = new();
    private readonly string app;

    public ZendeZoClient(string app) => this.app = app;

    /// <summary>
    /// The ZENDEZO_URL variable, read on every request, replaces the default address; the trailing
    /// slash is cut because every path begins with "/".
    /// </summary>
    private static string Base => (Environment.GetEnvironmentVariable("ZENDEZO_URL") ?? "https://zendezo.example").TrimEnd('/');

    private static string SignInFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZendeZo", "signin.json");

    /// <summary>
    /// A missing file, an unreadable or malformed one, or one whose top level is not an object all
    /// count as signed out; other errors, such as UnauthorizedAccessException, still throw.
    /// </summary>
    private static Dictionary<string, object?>? Stored()
    {
        try { return File.Exists(SignInFile) ? MiniJson.Parse(File.ReadAllText(SignInFile)) as Dictionary<string, object?> : null; }
        catch (Exception ex) when (ex is IOException or FormatException) { return null; }
    }

    private static string? Token => Stored() is { } s ? MiniJson.Str(s, "token") : null;

    /// <summary>
    /// Only checks that a token is stored; whether the service still accepts it shows on the next
    /// call.
    /// </summary>
    public bool SignedIn => Token != null;

    public string? Email => Stored() is { } s ? MiniJson.Str(s, "email") : null;

    /// <summary>Opens the service's sign-in page in the browser and waits up to 5 minutes for the user
    /// to press Continue there.</summary>
    public async Task SignInAsync()
    {
        // The first call needs no token. Its answer carries the page to open and the code to poll
        // with, and the cast throws if the answer is not an object.
        var start = (Dictionary<string, object?>)(await Json(HttpMethod.Post, "/api/desktop/signin",
            new Dictionary<string, object?> { ["app"] = app }, auth: false).ConfigureAwait(false))!;
        OpenUrl(MiniJson.Str(start, "url"));
        var poll = "/api/desktop/signin/" + Uri.EscapeDataString(MiniJson.Str(start, "code") ?? "");
        var until = DateTime.UtcNow.AddMinutes(5);
        while (DateTime.UtcNow < until)
        {
            // 202 Accepted means the user has not confirmed yet, so the loop waits. Any other
            // success ends the loop, and an error status throws from Call and ends the sign-in.
            using (var res = await Call(HttpMethod.Get, poll, null, auth: false).ConfigureAwait(false))
            {
                if (res.StatusCode != HttpStatusCode.Accepted)
                {
                    var done = (Dictionary<string, object?>)MiniJson.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false))!;
                    Directory.CreateDirectory(Path.GetDirectoryName(SignInFile)!);
                    // Only token and email are kept; an answer without a token writes a null one,
                    // and SignedIn then stays false.
                    File.WriteAllText(SignInFile, MiniJson.Write(new Dictionary<string, object?>
                        { ["token"] = MiniJson.Str(done, "token"), ["email"] = MiniJson.Str(done, "email") }));
                    return;
                }
            }
            await Task.Delay(2000).ConfigureAwait(false);
        }
        throw new ZendeZoException("The sign-in was not completed within 5 minutes. Please try again.", 0);
    }

    public void SignOut()
    {
        // Only the local file is removed; the service is not told.
        if (File.Exists(SignInFile)) File.Delete(SignInFile);
    }

    /// <summary>The address of the web app.</summary>
    public async Task<string> ResolveBaseAsync()
    {
        // The web app may live at another address than the API; without a "web" entry the API base
        // is used. Each call asks the service again.
        var config = (Dictionary<string, object?>)(await Json(HttpMethod.Get, "/api/config", null, auth: false).ConfigureAwait(false))!;
        return (MiniJson.Str(config, "web") ?? Base).TrimEnd('/');
    }

    public async Task<string> ProjectUrlAsync(string id)
        => await ResolveBaseAsync().ConfigureAwait(false) + "/projects/" + Uri.EscapeDataString(id);

    public async Task<string> PricingUrlAsync() => await ResolveBaseAsync().ConfigureAwait(false) + "/pricing";

    public async Task<DraftStart> StartDraftAsync(string? brief, string? image, string units)
    {
        // The image is read whole and sent inline as Base64 with just its file name, so a missing
        // file throws before any request is made. A null brief or image is sent as JSON null.
        var body = new Dictionary<string, object?>
        {
            ["brief"] = brief, ["units"] = units, ["app"] = app,
            ["image"] = image == null ? null : new Dictionary<string, object?>
                { ["name"] = Path.GetFileName(image), ["data"] = Convert.ToBase64String(File.ReadAllBytes(image)) },
        };
        var r = (Dictionary<string, object?>)(await Json(HttpMethod.Post, "/api/drafts", body).ConfigureAwait(false))!;
        return new DraftStart { Id = MiniJson.Str(r, "id") ?? "", Trial = r.TryGetValue("trial", out var t) && t is true };
    }

    /// <summary>Polls the draft until it is no longer drafting; each new log line goes to
    /// <paramref name="progress"/> once.</summary>
    public async Task<DraftResult> WaitAsync(string id, Action<string>? progress)
    {
        // Log lines are reported by position, so a log that only grows between polls gives each
        // line once.
        int seen = 0;
        while (true)
        {
            var d = (Dictionary<string, object?>)(await Json(HttpMethod.Get, "/api/drafts/" + Uri.EscapeDataString(id)).ConfigureAwait(false))!;
            var log = MiniJson.Arr(d, "log") ?? new List<object>();
            for (; seen < log.Count; seen++) progress?.Invoke(log[seen] as string ?? "");
            // Any status but "drafting", including a missing one, ends the loop. The loop has no
            // time limit and otherwise ends only when Call throws.
            if (MiniJson.Str(d, "status") != "drafting")
                return new DraftResult
                {
                    Id = MiniJson.Str(d, "id") ?? id, Title = MiniJson.Str(d, "title"),
                    Versions = (int)MiniJson.Num(d, "versions"), Error = MiniJson.Str(d, "error"),
                };
            await Task.Delay(2000).ConfigureAwait(false);
        }
    }

    /// <summary>The account's projects, newest first.</summary>
    public async Task<List<Dictionary<string, object?>>> SessionsAsync()
        => ((List<object>)(await Json(HttpMethod.Get, "/api/sessions").ConfigureAwait(false))!)
            .OfType<Dictionary<string, object?>>().ToList();

    /// <summary>Walls and openings of the latest version, in metres.</summary>
    public async Task<Dictionary<string, object?>> ModelAsync(string id)
        => (Dictionary<string, object?>)(await Json(HttpMethod.Get, "/api/sessions/" + Uri.EscapeDataString(id) + "/model").ConfigureAwait(false))!;

    /// <summary>
    /// The whole body is held in memory before writing. The folder of the full path is created, so
    /// a relative path works, and an existing file is overwritten.
    /// </summary>
    public async Task DownloadAsync(string id, string name, string path)
    {
        using var res = await Call(HttpMethod.Get,
            "/api/sessions/" + Uri.EscapeDataString(id) + "/files/" + Uri.EscapeDataString(name)).ConfigureAwait(false);
        var bytes = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>Opens the address in the default browser; without a browser nothing happens.</summary>
    public static void OpenUrl(string? url)
    {
        if (url == null) return;
        // UseShellExecute lets the system open the address in the default browser; the started
        // process is disposed at once and never waited on.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch { /* no browser on this computer */ }
    }

    private async Task<object?> Json(HttpMethod method, string path, object? body = null, bool auth = true)
    {
        using var res = await Call(method, path, body, auth).ConfigureAwait(false);
        return MiniJson.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    /// <summary>Sends one request; an error status becomes a ZendeZoException with the service's text.</summary>
    private static async Task<HttpResponseMessage> Call(HttpMethod method, string path, object? body = null, bool auth = true)
    {
        using var req = new HttpRequestMessage(method, Base + path);
        // When auth is asked for but no token is stored, the request goes out without one and the
        // service decides.
        if (auth && Token is { } token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = new StringContent(MiniJson.Write(body), Encoding.UTF8, "application/json");
        var res = await Http.SendAsync(req).ConfigureAwait(false);
        // A successful response goes back undisposed; the caller owns it, which is why every
        // caller wraps it in using.
        if (res.IsSuccessStatusCode) return res;
        using (res)
        {
            var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            Dictionary<string, object?>? error = null;
            try { error = MiniJson.Parse(text) as Dictionary<string, object?>; }
            catch (FormatException) { /* not JSON: the status says it */ }
            // Without an "error" text the status is reported instead, for example "The ZendeZo
            // service answered 500 Internal Server Error."
            var message = (error != null ? MiniJson.Str(error, "error") : null)
                ?? $"The ZendeZo service answered {(int)res.StatusCode} {res.ReasonPhrase}.";
            // The paywall flag alone chooses PaywallException, whatever the status was, and that
            // exception always reports 402.
            if (error != null && error.TryGetValue("paywall", out var paywall) && paywall is true)
                throw new PaywallException(message);
            throw new ZendeZoException(message, (int)res.StatusCode);
        }
    }
}
