// Stand-in for the Radio Browser API, which can't be reached here: a small HTTP server on
// 127.0.0.1 that answers GET /json/stations/bytag/{tag}?limit=N and
// /json/stations/byname/{name}?limit=N from stations.json beside it. A tag matches one of a
// station's comma-separated tags, a name matches when it contains the term, case ignored.
// Start: dotnet run --project stubs/RadioBrowser -- 8089
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace RadioBrowser;

public sealed class RadioBrowserServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JsonArray _stations;

    public RadioBrowserServer(int port, string stationsPath)
    {
        _stations = JsonNode.Parse(File.ReadAllText(stationsPath))!.AsArray();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
        using var server = new RadioBrowserServer(port, Path.Combine(AppContext.BaseDirectory, "stations.json"));
        Console.WriteLine($"Radio Browser stand-in on http://127.0.0.1:{port}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            using HttpListenerResponse response = context.Response;
            string[] path = context.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (path.Length != 4 || path[0] != "json" || path[1] != "stations" || path[2] is not ("bytag" or "byname"))
            {
                response.StatusCode = 404;
                continue;
            }

            string term = Uri.UnescapeDataString(path[3]);
            // Only limit is read here; the real Radio Browser API also takes order, reverse,
            // offset and hidebroken and sorts by name by default, while these matches keep the
            // order of stations.json.
            int limit = int.TryParse(context.Request.QueryString["limit"], out int n) && n > 0 ? n : int.MaxValue;
            var matches = _stations
                .Where(station => path[2] == "bytag"
                    ? ((string?)station!["tags"] ?? "").Split(',', StringSplitOptions.TrimEntries).Contains(term, StringComparer.OrdinalIgnoreCase)
                    : ((string?)station!["name"] ?? "").Contains(term, StringComparison.OrdinalIgnoreCase))
                .Take(limit)
                .Select(station => station!.DeepClone());
            byte[] body = Encoding.UTF8.GetBytes(new JsonArray(matches.ToArray()).ToJsonString());
            response.ContentType = "application/json; charset=utf-8";
            await response.OutputStream.WriteAsync(body);
        }
    }
}
