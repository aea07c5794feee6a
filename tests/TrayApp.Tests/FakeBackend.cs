using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace TrayApp.Tests;

/// <summary>
/// The tests' own licence/update server, on loopback and on the machine's own name. LicenseManager
/// reads FEATHERCLIP_BACKEND_URL once, so the server starts, and the variable is set, when the test
/// assembly loads; each test sets <see cref="Respond"/>. Update downloads land in a temp data
/// folder, not the user's.
/// </summary>
internal static class FakeBackend
{
    public static string Url { get; private set; } = "";

    /// <summary>Answers every request; the default refuses with 404.</summary>
    public static Func<HttpListenerContext, Task> Respond = context => Reply(context, 404, "{}");

    [ModuleInitializer]
    internal static void Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://+:{port}/");
        listener.Start();
        Url = $"http://127.0.0.1:{port}/api";
        Environment.SetEnvironmentVariable("FEATHERCLIP_BACKEND_URL", Url);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "FeatherclipTestData"));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                try { await Respond(context); }
                catch (Exception ex) when (ex is HttpListenerException or IOException) { context.Response.Abort(); }
            }
        });
    }

    public static async Task Reply(HttpListenerContext context, int status, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }
}
