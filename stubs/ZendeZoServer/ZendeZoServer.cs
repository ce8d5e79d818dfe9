// A plain stand-in of the ZendeZo cloud service, not the real one: an HttpListener on 127.0.0.1 that
// holds its accounts and projects in memory. Its sign-in is a page with an email field, its billing
// always answers unpaid (one free design, no plan), and its drafter is plain geometry instead of the
// real AI. Start: ZendeZoServer <port>; then set ZENDEZO_URL=http://127.0.0.1:<port>.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ZendeZo.Core;

namespace Stubs;

public sealed class ZendeZoServer : IDisposable
{
    public static void Main(string[] args)
    {
        using var server = new ZendeZoServer(int.Parse(args.FirstOrDefault() ?? "8080"));
        Console.WriteLine("ZendeZo service stand-in at " + server.Base + " (set ZENDEZO_URL to it). Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    private sealed class Account
    {
        public string Email = "";
        public bool FreeUsed, Plan;
        public readonly List<Project> Projects = new();
    }

    private sealed class Project
    {
        public string Id = "", Title = "";
        public bool Trial;
        public DateTime Started;
        public Dictionary<string, object?>? Model;
        public string? Error;
        public List<string> Log = new();
    }

    private sealed class SignIn
    {
        public string App = "";
        public Account? Account;
    }

    private const double DraftSeconds = 3;
    private readonly HttpListener listener = new();
    private readonly TextWriter log = Console.Out;
    private readonly object gate = new();
    private readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> tokens = new();
    private readonly Dictionary<string, SignIn> signIns = new();

    public string Base { get; }

    /// <summary>Raised with the page a browser would open for a desktop sign-in.</summary>
    public event Action<string>? SignInStarted;

    public ZendeZoServer(int port)
    {
        Base = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Base + "/");
        listener.Start();
        _ = Serve();
    }

    /// <summary>Gives the account a plan. Billing is not here: only a test's own call does this.</summary>
    public void GivePlan(string email)
    {
        lock (gate) AccountOf(email).Plan = true;
    }

    public void Dispose() => listener.Close();

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) { return; } // closed
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        log.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
        (int status, string type, string text) answer;
        try { lock (gate) answer = Answer(request.HttpMethod, request.Url.AbsolutePath.Trim('/'), request.QueryString["code"], request.Headers["Authorization"], body); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or KeyNotFoundException)
        {
            answer = Error(400, "The request could not be read: " + ex.Message);
        }
        var bytes = Encoding.UTF8.GetBytes(answer.text);
        context.Response.StatusCode = answer.status;
        context.Response.ContentType = answer.type;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private (int, string, string) Answer(string method, string path, string? code, string? authorization, string body)
    {
        var parts = path.Split('/');
        switch (method, path)
        {
            case ("POST", "api/desktop/signin"):
                var app = MiniJson.Str(Obj(body), "app") ?? "your app";
                var newCode = Guid.NewGuid().ToString("N");
                signIns[newCode] = new SignIn { App = app };
                var url = Base + "/desktop/signin?code=" + newCode;
                log.WriteLine("Desktop sign-in for " + app + ": a browser would open " + url);
                log.WriteLine(SignInPage(app, newCode));
                SignInStarted?.Invoke(url);
                return Json(200, new Dictionary<string, object?> { ["code"] = newCode, ["url"] = url });
            case ("GET", "desktop/signin"):
                return code != null && signIns.TryGetValue(code, out var page)
                    ? Html(200, SignInPage(page.App, code)) : Html(404, "<p>This sign-in link has expired.</p>");
            case ("POST", "desktop/signin"):
                var email = WebUtility.UrlDecode(Regex.Match(body, "(?:^|&)email=([^&]*)").Groups[1].Value).Trim();
                if (code == null || !signIns.TryGetValue(code, out var signIn)) return Html(404, "<p>This sign-in link has expired.</p>");
                if (email.Length == 0) return Html(400, SignInPage(signIn.App, code));
                signIn.Account = AccountOf(email);
                return Html(200, $"<p>Signed in as {WebUtility.HtmlEncode(email)}. You can go back to {WebUtility.HtmlEncode(signIn.App)}.</p>");
            case ("GET", "api/config"):
                return Json(200, new Dictionary<string, object?> { ["web"] = Base });
            case ("GET", ""):
            case ("GET", "pricing"):
            case ("GET", _) when parts[0] == "projects":
                return Html(200, "<p>ZendeZo web app (stand-in): " + WebUtility.HtmlEncode(path.Length == 0 ? "home" : path) + "</p>");
        }
        if (method == "GET" && parts.Length == 4 && path.StartsWith("api/desktop/signin/"))
        {
            if (!signIns.TryGetValue(parts[3], out var waiting)) return Error(404, "This sign-in has expired. Please sign in again.");
            if (waiting.Account == null) return Json(202, new Dictionary<string, object?>());
            signIns.Remove(parts[3]);
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = waiting.Account;
            return Json(200, new Dictionary<string, object?> { ["token"] = token, ["email"] = waiting.Account.Email });
        }

        var bearer = authorization?.StartsWith("Bearer ") == true ? authorization.Substring(7) : "";
        if (!tokens.TryGetValue(bearer, out var account)) return Error(401, "Your sign-in has expired. Please sign in again.");

        if (method == "POST" && path == "api/drafts") return StartDraft(account, Obj(body));
        if (method == "GET" && path == "api/sessions")
            return Json(200, account.Projects.Select(p => new Dictionary<string, object?>
                { ["id"] = p.Id, ["title"] = p.Title, ["versions"] = Versions(p) }).ToList());
        var project = parts.Length >= 3 ? account.Projects.FirstOrDefault(p => p.Id == parts[2]) : null;
        if (method != "GET" || project == null) return Error(404, "Not found: " + path);
        if (parts[1] == "drafts" && parts.Length == 3)
        {
            var seconds = (DateTime.UtcNow - project.Started).TotalSeconds;
            bool done = seconds >= DraftSeconds;
            return Json(200, new Dictionary<string, object?>
            {
                ["id"] = project.Id, ["title"] = project.Title, ["versions"] = Versions(project),
                ["status"] = !done ? "drafting" : project.Model != null ? "done" : "failed",
                ["log"] = project.Log.Take(1 + (int)seconds).ToList(), ["error"] = done ? project.Error : null,
            });
        }
        if (parts[1] != "sessions" || Versions(project) == 0) return Error(404, "This project has no drawing yet.");
        if (parts.Length == 4 && parts[3] == "model") return Json(200, project.Model);
        if (parts.Length != 5 || parts[3] != "files" || parts[4] is not ("plan.dwg" or "plan.dxf")) return Error(404, "Not found: " + path);
        if (project.Trial && !account.Plan)
            return Json(402, new Dictionary<string, object?> { ["paywall"] = true, ["error"] = "Files of a free design come with any plan." });
        // No served package writes binary DWG, so plan.dwg carries the same drawing as DXF text.
        return (200, "application/dxf", Dxf(project.Model!));
    }

    private (int, string, string) StartDraft(Account account, Dictionary<string, object?> request)
    {
        if (account.FreeUsed && !account.Plan)
            return Error(402, "You have used your free design. Choose a plan to keep drawing.");
        var brief = MiniJson.Str(request, "brief") ?? "";
        var image = request.TryGetValue("image", out var i) ? i as Dictionary<string, object?> : null;
        var name = image == null ? null : MiniJson.Str(image, "name");
        var data = image == null ? null : Convert.FromBase64String(MiniJson.Str(image, "data") ?? "");
        var title = brief.Split(',')[0].Trim();
        var project = new Project
        {
            Id = Guid.NewGuid().ToString("N").Substring(0, 12), Started = DateTime.UtcNow, Trial = !account.Plan,
            Title = title.Length > 0 ? title : name ?? "Untitled",
        };
        project.Log.Add(name != null ? "Reading " + name : "Reading your brief");
        var size = Size(brief, MiniJson.Str(request, "units"), data);
        if (size is var (w, d))
        {
            project.Model = Plan(w, d);
            project.Log.Add($"Outer walls {w.ToString("0.##", CultureInfo.InvariantCulture)} x {d.ToString("0.##", CultureInfo.InvariantCulture)} m");
            project.Log.Add("One door, a window on each other wall");
            project.Log.Add("Writing plan.dwg and plan.dxf");
        }
        else
        {
            // A failed draft costs nothing: the free design stays.
            project.Error = "No size was found: give one in the brief (e.g. \"12 x 9 m\") or add a plan image.";
            project.Log.Add("No size in the brief and no image to measure");
        }
        if (project.Trial) account.FreeUsed = project.Model != null;
        account.Projects.Insert(0, project);
        return Json(200, new Dictionary<string, object?> { ["id"] = project.Id, ["trial"] = project.Trial });
    }

    private static int Versions(Project p) => p.Model != null && (DateTime.UtcNow - p.Started).TotalSeconds >= DraftSeconds ? 1 : 0;

    /// <summary>Metres, from the first "W x D" of the brief (in the request's units), else from the
    /// image's proportions with a 12 m long side.</summary>
    private static (double, double)? Size(string brief, string? units, byte[]? image)
    {
        var m = Regex.Match(brief, @"(\d+(?:\.\d+)?)\s*[x×]\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
        double f = units == "ft" ? 0.3048 : 1;
        if (m.Success)
            return (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * f, double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * f);
        int w = 0, h = 0;
        if (image is { Length: >= 24 } && image[0] == 0x89 && image[1] == 'P' && image[2] == 'N' && image[3] == 'G')
        {
            w = image[16] << 24 | image[17] << 16 | image[18] << 8 | image[19];
            h = image[20] << 24 | image[21] << 16 | image[22] << 8 | image[23];
        }
        else if (image is { Length: >= 26 } && image[0] == 'B' && image[1] == 'M')
        {
            w = BitConverter.ToInt32(image, 18);
            h = Math.Abs(BitConverter.ToInt32(image, 22));
        }
        if (w <= 0 || h <= 0) return null;
        double s = 12.0 / Math.Max(w, h);
        return (w * s, h * s);
    }

    /// <summary>Four outer walls (t 0.2 m), a door on the first and a window on each other wall.</summary>
    private static Dictionary<string, object?> Plan(double w, double d)
    {
        var corners = new[] { (0.0, 0.0), (w, 0.0), (w, d), (0.0, d) };
        var walls = new List<object>();
        var openings = new List<object>();
        for (int i = 0; i < 4; i++)
        {
            var (a, b) = (corners[i], corners[(i + 1) % 4]);
            walls.Add(new Dictionary<string, object?> { ["a"] = new List<object> { a.Item1, a.Item2 }, ["b"] = new List<object> { b.Item1, b.Item2 }, ["t"] = 0.2 });
            double length = i % 2 == 0 ? w : d, half = i == 0 ? 0.45 : 0.6;
            openings.Add(new Dictionary<string, object?>
                { ["wall"] = (double)i, ["s0"] = length / 2 - half, ["s1"] = length / 2 + half, ["kind"] = i == 0 ? "door" : "window" });
        }
        return new Dictionary<string, object?> { ["walls"] = walls, ["openings"] = openings };
    }

    private static string Dxf(Dictionary<string, object?> model)
    {
        var sb = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
        string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        void Line(string layer, double x1, double y1, double x2, double y2)
            => sb.Append($"0\nLINE\n8\n{layer}\n10\n{F(x1)}\n20\n{F(y1)}\n30\n0\n11\n{F(x2)}\n21\n{F(y2)}\n31\n0\n");
        var walls = MiniJson.Arr(model, "walls")!.Cast<Dictionary<string, object?>>().ToList();
        // Unit direction and left normal of a wall; the plan runs anticlockwise, so the normal points in.
        (double ax, double ay, double ux, double uy, double length) Axis(Dictionary<string, object?> wall)
        {
            List<object> a = MiniJson.Arr(wall, "a")!, b = MiniJson.Arr(wall, "b")!;
            double dx = MiniJson.Num(b, 0) - MiniJson.Num(a, 0), dy = MiniJson.Num(b, 1) - MiniJson.Num(a, 1), l = Math.Sqrt(dx * dx + dy * dy);
            return (MiniJson.Num(a, 0), MiniJson.Num(a, 1), dx / l, dy / l, l);
        }
        foreach (var wall in walls)
        {
            var (ax, ay, ux, uy, l) = Axis(wall);
            double h = MiniJson.Num(wall, "t", 0.2) / 2;
            foreach (var side in new[] { h, -h })
                Line("A-WALL", ax - uy * side, ay + ux * side, ax + ux * l - uy * side, ay + uy * l + ux * side);
            double tx = ax + ux * l / 2 + uy * (h + 0.6), ty = ay + uy * l / 2 - ux * (h + 0.6);
            sb.Append($"0\nTEXT\n8\nA-ANNO-DIMS\n10\n{F(tx)}\n20\n{F(ty)}\n30\n0\n40\n0.25\n1\n{F(l)}\n");
        }
        foreach (var opening in MiniJson.Arr(model, "openings")!.Cast<Dictionary<string, object?>>())
        {
            var (ax, ay, ux, uy, _) = Axis(walls[(int)MiniJson.Num(opening, "wall")]);
            double s0 = MiniJson.Num(opening, "s0"), s1 = MiniJson.Num(opening, "s1");
            double x0 = ax + ux * s0, y0 = ay + uy * s0;
            if (MiniJson.Str(opening, "kind") == "window") Line("A-GLAZ", x0, y0, ax + ux * s1, ay + uy * s1);
            else Line("A-DOOR", x0, y0, x0 - uy * (s1 - s0), y0 + ux * (s1 - s0)); // the leaf, open inwards
        }
        return sb.Append("0\nENDSEC\n0\nEOF\n").ToString();
    }

    private static string SignInPage(string app, string code) =>
        $"<form method=\"post\" action=\"/desktop/signin?code={code}\"><label>Email <input type=\"email\" name=\"email\"></label>"
        + $"<button type=\"submit\">Continue in {WebUtility.HtmlEncode(app)}</button></form>";

    private Account AccountOf(string email)
    {
        if (!accounts.TryGetValue(email, out var account)) accounts[email] = account = new Account { Email = email };
        return account;
    }

    private static Dictionary<string, object?> Obj(string body) => (Dictionary<string, object?>)MiniJson.Parse(body)!;

    private static (int, string, string) Json(int status, object? value) => (status, "application/json", MiniJson.Write(value));

    private static (int, string, string) Error(int status, string message)
        => Json(status, new Dictionary<string, object?> { ["error"] = message });

    private static (int, string, string) Html(int status, string inner)
        => (status, "text/html; charset=utf-8", "<!doctype html><html><head><title>ZendeZo</title></head><body>" + inner + "</body></html>");
}
