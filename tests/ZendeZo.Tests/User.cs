using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Stubs;
using ZendeZo.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZendeZo.Tests;

/// <summary>The service stand-in in-process on a free loopback port, and the user's side: a browser that
/// completes each desktop sign-in, the console, and the WinForms windows.</summary>
internal static class User
{
    public static readonly ZendeZoServer Server;
    private static readonly HashSet<Form> Answered = new();

    /// <summary>The email the browser signs in with.</summary>
    public static string Email = "";

    static User()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new ZendeZoServer(port);
        Environment.SetEnvironmentVariable("ZENDEZO_URL", Server.Base);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "zendezo-tests-" + port));
        Server.SignInStarted += url => Task.Run(async () =>
        {
            using var http = new HttpClient();
            var page = await http.GetStringAsync(url);
            var action = Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value;
            await http.PostAsync(Server.Base + action, new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = Email }));
        });
    }

    /// <summary>Signs out; the next sign-in makes a new account.</summary>
    public static string NewEmail()
    {
        new ZendeZoClient("Tests").SignOut();
        return Email = Guid.NewGuid().ToString("N") + "@test.example";
    }

    public static ZendeZoClient SignedIn(bool plan = false)
    {
        NewEmail();
        var client = new ZendeZoClient("Tests");
        client.SignInAsync().Wait();
        if (plan) Server.GivePlan(Email);
        return client;
    }

    public static void ExpireSignIn() => File.WriteAllText(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZendeZo", "signin.json"),
        "{\"token\":\"expired\",\"email\":\"" + Email + "\"}");

    /// <summary>A PNG header of the given size: the stand-in sizes a plan from its proportions.</summary>
    public static string Png(int width, int height)
    {
        var bytes = new byte[33];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(width)).CopyTo(bytes, 16);
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(height)).CopyTo(bytes, 20);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sketch.png");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Runs with the console answering from <paramref name="input"/>; returns what was written.</summary>
    public static string Console(string input, Action run)
    {
        var (oldIn, oldOut) = (System.Console.In, System.Console.Out);
        var output = new StringWriter();
        System.Console.SetIn(new StringReader(input));
        System.Console.SetOut(output);
        try { run(); }
        finally { System.Console.SetIn(oldIn); System.Console.SetOut(oldOut); }
        return output.ToString();
    }

    /// <summary>Answers the next matching window on its own thread, as a user would. A window nobody
    /// answers within a minute is closed, so a test fails instead of hanging.</summary>
    public static void Answer(Func<Form, bool> match, Action<Form> answer) => Task.Run(async () =>
    {
        for (int tries = 0; tries < 600; tries++, await Task.Delay(100))
        {
            Form? form;
            lock (Answered)
            {
                try { form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !Answered.Contains(f) && match(f)); }
                catch (InvalidOperationException) { continue; } // the list changed meanwhile
                if (form == null) continue;
                Answered.Add(form);
            }
            form.BeginInvoke(answer, form);
            return;
        }
        foreach (var open in Application.OpenForms.Cast<Form>().ToList()) open.BeginInvoke(new Action(open.Close));
    });

    public static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    public static void Click(Form form, string button) => All(form).OfType<Button>().First(b => b.Text == button).PerformClick();
}
