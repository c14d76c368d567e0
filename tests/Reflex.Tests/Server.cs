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
    /// <summary>
    /// Port 0 lets the system pick a free port, read back from LocalEndpoint after Start.
    /// </summary>
    private static readonly TcpListener Listener = new(IPAddress.Loopback, 0);
    private static (int Status, string Body, string Type) answer = (404, "", "text/plain");

    public static List<string> Paths { get; } = [];

    public static string LastBody { get; private set; } = "";

    /// <summary>
    /// A module initializer runs before any other code in the test assembly, so both variables are
    /// set before AuthConfig or AppPaths read them.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        // Settings tests write under this temporary folder, never the user's real data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        Listener.Start();
        Environment.SetEnvironmentVariable("AUTH_SERVER_URL", $"http://127.0.0.1:{((IPEndPoint)Listener.LocalEndpoint).Port}/");
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Every request from now on gets this answer; status 0 resets the connection unanswered.</summary>
    public static void Reply(int status, string body = "", string type = "application/json")
    {
        answer = (status, body, type);
        // Handlers add paths from pool threads, so clearing takes the same lock.
        lock (Paths) Paths.Clear();
    }

    private static async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client = await Listener.AcceptTcpClientAsync();
            _ = Task.Run(() => AnswerAsync(client));
        }
    }

    private static async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            // The request line is "METHOD path VERSION", and the second field is the path.
            string path = (await reader.ReadLineAsync())?.Split(' ')[1] ?? "";
            int length = 0;
            bool chunked = false;
            // Headers end at the first empty line, or at null when the stream ends.
            for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
            {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line[15..]);
                chunked |= line.Equals("Transfer-Encoding: chunked", StringComparison.OrdinalIgnoreCase);
            }
            var body = new StringBuilder();
            // Each chunk size is hex and a zero size ends the body. The extra ReadLine consumes
            // the CRLF after each chunk's data.
            while (chunked && (length = Convert.ToInt32(await reader.ReadLineAsync(), 16)) > 0)
            {
                body.Append(await ReadAsync(reader, length));
                await reader.ReadLineAsync();
            }
            if (!chunked)
                body.Append(await ReadAsync(reader, length));
            LastBody = body.ToString();
            lock (Paths) Paths.Add(path);

            // The answer is read once, so a Reply during a request cannot mix two answers.
            var (status, text, type) = answer;
            if (status == 0)
            {
                // A zero linger makes the close send a reset instead of a normal shutdown, so the
                // client sees a dropped connection with no response.
                client.Client.LingerState = new LingerOption(true, 0);
                return;
            }
            byte[] content = Encoding.UTF8.GetBytes(text);
            byte[] head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} X\r\nContent-Type: {type}\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
            await client.GetStream().WriteAsync(head.Concat(content).ToArray());
        }
    }

    private static async Task<string> ReadAsync(StreamReader reader, int length)
    {
        if (length == 0)
            return "";
        var chars = new char[length];
        // ReadBlockAsync keeps reading until the buffer is full or the stream ends.
        await reader.ReadBlockAsync(chars);
        return new string(chars);
    }
}
