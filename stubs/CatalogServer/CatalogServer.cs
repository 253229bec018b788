// Stand-in for the extension catalogue host (App.DefaultCatalogUrl), which can't be had here.
// It serves a folder of extension folders on 127.0.0.1:
//   GET /catalog.json  the array of their manifest.json files, each with "package": "<id>.zip"
//   GET /<id>.zip      that extension's folder, zipped at the time of the request
// Anything else is 404.
//
//   dotnet run --project stubs/CatalogServer -- <port> <folder of extension folders>
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;

namespace PriraVia.Stubs;

public sealed class CatalogServer : IDisposable
{
    private static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public CatalogServer(string folder, int port)
    {
        _folder = folder;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: CatalogServer <port> <folder of extension folders>");
            return 2;
        }
        using var server = new CatalogServer(Path.GetFullPath(args[1]), port);
        Console.WriteLine($"Serving {args[1]} at http://127.0.0.1:{port}/catalog.json; Ctrl+C ends it.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            var body = path == "catalog.json" ? Catalog()
                : path.EndsWith(".zip") && Extensions().Where(e => e.Id == path[..^4]).Select(e => e.Folder).FirstOrDefault() is { } folder
                    ? Zip(folder)
                : null;
            if (body is null)
                context.Response.StatusCode = 404;
            else
                await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>Each subfolder holding a manifest.json, with that manifest.</summary>
    private IEnumerable<(string Id, string Folder, JsonObject Manifest)> Extensions() =>
        Directory.GetDirectories(_folder)
            .Where(d => File.Exists(Path.Combine(d, "manifest.json")))
            .Select(d => (Folder: d, Manifest: JsonNode.Parse(File.ReadAllText(Path.Combine(d, "manifest.json")), CaseInsensitive)!.AsObject()))
            .Select(e => ((string)e.Manifest["id"]!, e.Folder, e.Manifest));

    private byte[] Catalog()
    {
        var catalog = new JsonArray();
        foreach (var (id, _, manifest) in Extensions())
        {
            manifest["package"] = $"{id}.zip";
            catalog.Add(manifest);
        }
        return System.Text.Encoding.UTF8.GetBytes(catalog.ToJsonString());
    }

    private static byte[] Zip(string folder)
    {
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Fastest, includeBaseDirectory: false);
        return zip.ToArray();
    }
}
