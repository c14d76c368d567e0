using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Reflex.Tests;

/// <summary>
/// The tests' own loopback server. A module initializer points AUTH_SERVER_URL at it before
/// anything reads AuthConfig, and XDG_DATA_HOME at a temporary folder. Each test says how it
/// answers; it records the paths and the last body it was sent.
/// </summary>
internal static class Server
{
    private static readonly HttpListener Listener = new();
    private static (int Status, string Body, string Type) answer = (404, "", "text/plain");

    public static List<string> Paths { get; } = [];

    public static string LastBody { get; private set; } = "";

    [ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string url = $"http://127.0.0.1:{port}/";
        Listener.Prefixes.Add(url);
        Listener.Start();
        Environment.SetEnvironmentVariable("AUTH_SERVER_URL", url);
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Every request from now on gets this answer; status 0 drops the connection.</summary>
    public static void Reply(int status, string body = "", string type = "application/json")
    {
        answer = (status, body, type);
        lock (Paths) Paths.Clear();
    }

    private static async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context = await Listener.GetContextAsync();
            using (var reader = new StreamReader(context.Request.InputStream))
                LastBody = await reader.ReadToEndAsync();
            lock (Paths) Paths.Add(context.Request.Url!.AbsolutePath);
            var (status, body, type) = answer;
            if (status == 0)
            {
                context.Response.Abort();
                continue;
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }
}
