// Stand-in for the licence server, an outside host these machines lack. It grants no licence:
// every request is refused. Listens on 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Stubs;

public sealed class LicenseServer : IDisposable
{
    private readonly HttpListener listener = new();

    public string Url { get; }

    /// <summary>Starts listening on the port, or on a free one when the port is 0.</summary>
    public LicenseServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            var (status, message) = Answer(context.Request);
            var body = JsonSerializer.SerializeToUtf8Bytes(new { message, errors = new[] { message } });
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private static (int, string) Answer(HttpListenerRequest request)
    {
        string path = request.Url!.AbsolutePath;
        if (request.HttpMethod != "POST" || (path != "/api/licenses/updateLicenseInfo" && path != "/api/updaters/addNewLicense"))
            return (404, $"{request.HttpMethod} {path} is not served here");

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        using var json = JsonDocument.Parse(reader.ReadToEnd());
        string Read(string name) => json.RootElement.TryGetProperty(name, out var value) ? value.ToString() : "";

        if (path == "/api/licenses/updateLicenseInfo")
            return (403, $"Licence key '{Read("licenseKey")}' from source '{Read("sourceId")}' is refused");
        var authorization = request.Headers["Authorization"] ?? "";
        if (!authorization.StartsWith("Bearer ") || authorization.Length == "Bearer ".Length)
            return (401, "A bearer token is required");
        return (403, $"Licence key '{Read("key")}' is refused");
    }

    public void Dispose() => listener.Close();

    public static void Main(string[] args)
    {
        using var server = new LicenseServer(args.Length > 0 ? int.Parse(args[0]) : 5080);
        Console.WriteLine($"Licence server stand-in on {server.Url}; every licence is refused. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
