// Stand-in for the SpiGet v2 and Hangar v1 web APIs: serves the endpoints StorePlugin calls, computed from a catalogue
// file that is reread on every request (edit it to publish a newer version), and builds the plug-in files it downloads.
// Run: dotnet StoreApis.dll --urls http://127.0.0.1:0 [--catalogue path/to/catalogue.json]
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

await StoreApiServer.Build(args).RunAsync();

public static class StoreApiServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        string cataloguePath = builder.Configuration["catalogue"] ?? Path.Combine(AppContext.BaseDirectory, "catalogue.json");
        var app = builder.Build();
        JsonNode Catalogue(string api) => JsonNode.Parse(File.ReadAllText(cataloguePath))![api]!;
        IEnumerable<JsonNode> Resources() => Catalogue("spiget")["resources"]!.AsArray().Select(r => r!);
        JsonNode? Resource(int id) => Resources().FirstOrDefault(r => (int)r["id"]! == id);
        IEnumerable<JsonNode> Projects() => Catalogue("hangar")["projects"]!.AsArray().Select(p => p!);
        JsonNode? Project(string id) => Projects().FirstOrDefault(p => (string)p["id"]! == id);
        string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

        // SpiGet v2
        var spiget = app.MapGroup("/spiget/v2");
        spiget.MapGet("/categories", () => Results.Text(Catalogue("spiget")["categories"]!.ToJsonString(), "application/json"));
        spiget.MapGet("/resources", (HttpResponse response, int page = 0, int size = 10, string sort = "") =>
            Paged(response, sort == "-downloads" ? Resources().OrderByDescending(r => (int)r["downloads"]!) : Resources(), page, size));
        spiget.MapGet("/categories/{id:int}/resources", (HttpResponse response, int id, int page = 0, int size = 10) =>
            Catalogue("spiget")["categories"]!.AsArray().Any(c => (int)c!["id"]! == id)
                ? Paged(response, Resources().Where(r => (int)r["category"]!["id"]! == id), page, size)
                : Results.NotFound());
        spiget.MapGet("/search/resources/{query}", (HttpResponse response, string query, int page = 0, int size = 10) =>
            Paged(response, Resources().Where(r => $"{r["name"]} {r["tag"]}".Contains(query, StringComparison.OrdinalIgnoreCase)), page, size));
        spiget.MapGet("/resources/{id:int}", (int id) =>
            Resource(id) is { } r ? Results.Text(r.ToJsonString(), "application/json") : Results.NotFound());
        // The downloaded file is a jar generated from the catalogue name and version, holding only
        // a plugin.yml, whereas SpiGet serves the file the author uploaded.
        spiget.MapGet("/resources/{id:int}/download", (int id) =>
        {
            if (Resource(id) is not { } r) return Results.NotFound();
            if ((bool)r["premium"]! || (bool)r["external"]!)
                return Results.Text("Premium and external resources can't be downloaded through SpiGet.", statusCode: 403);
            string name = (string)r["name"]!, version = r["version"]!["id"]!.ToString();
            return (string)r["file"]!["type"]! == ".zip"
                ? Results.File(Zip(new() { [$"{name}.jar"] = Jar(name, version), [$"{name}/config.yml"] = Encoding.UTF8.GetBytes("enabled: true\n") }), "application/zip")
                : Results.File(Jar(name, version), "application/java-archive");
        });

        // Hangar v1
        var hangar = app.MapGroup("/hangar/api/v1");
        hangar.MapGet("/projects", (int limit = 25, int offset = 0, string sort = "", string category = "", string query = "", bool prioritizeExactMatch = false) =>
        {
            var found = Projects().Where(p => category == "" || (string)p["category"]! == category)
                .Where(p => $"{p["name"]} {p["description"]}".Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => prioritizeExactMatch && string.Equals((string)p["name"]!, query, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(p => sort is "-downloads" or "-stars" ? (int)p["stats"]![sort[1..]]! : 0).ToList();
            return HangarPage(found.Skip(offset).Take(limit).Select(p => p.DeepClone()), found.Count, limit, offset);
        });
        hangar.MapGet("/projects/{id}", (string id) =>
            Project(id) is { } p ? Results.Text(p.ToJsonString(), "application/json") : Results.NotFound());
        hangar.MapGet("/projects/{id}/versions", (HttpRequest request, string id, int limit = 10, int offset = 0) =>
        {
            if (Project(id) is not { } p) return Results.NotFound();
            var versions = p["versions"]!.AsArray().Select(v => (string)v!).Reverse().ToList();
            return HangarPage(versions.Skip(offset).Take(limit).Select(v =>
            {
                byte[] jar = Jar(id, v);
                return new JsonObject
                {
                    ["id"] = versions.Count - versions.IndexOf(v),
                    ["name"] = v,
                    ["description"] = $"{id} {v}",
                    ["downloads"] = new JsonObject
                    {
                        ["PAPER"] = new JsonObject
                        {
                            ["fileInfo"] = new JsonObject { ["name"] = $"{id}-{v}.jar", ["sizeBytes"] = jar.Length, ["sha256Hash"] = Convert.ToHexStringLower(SHA256.HashData(jar)) },
                            ["downloadUrl"] = $"{BaseUrl(request)}/hangar/files/{id}/{v}/{id}-{v}.jar",
                        }
                    }
                };
            }), versions.Count, limit, offset);
        });
        app.MapGet("/hangar/files/{id}/{version}/{file}", (string id, string version) =>
            Project(id) is { } p && p["versions"]!.AsArray().Any(v => (string)v! == version)
                ? Results.File(Jar(id, version), "application/java-archive")
                : Results.NotFound());
        return app;
    }

    private static IResult Paged(HttpResponse response, IEnumerable<JsonNode> items, int page, int size)
    {
        var all = items.ToList();
        response.Headers["X-Total"] = all.Count.ToString();
        response.Headers["X-Page-Size"] = size.ToString();
        response.Headers["X-Page-Index"] = page.ToString();
        return Results.Text(new JsonArray(all.Skip(page * size).Take(size).Select(r => r.DeepClone()).ToArray()).ToJsonString(), "application/json");
    }

    private static IResult HangarPage(IEnumerable<JsonNode> items, int count, int limit, int offset) =>
        Results.Text(new JsonObject
        {
            ["result"] = new JsonArray(items.ToArray()),
            ["pagination"] = new JsonObject { ["count"] = count, ["limit"] = limit, ["offset"] = offset }
        }.ToJsonString(), "application/json");

    // A plug-in jar: a zip holding the plugin.yml that Bukkit-style servers read.
    private static byte[] Jar(string name, string version) =>
        Zip(new() { ["plugin.yml"] = Encoding.UTF8.GetBytes($"name: {name}\nversion: '{version}'\nmain: stub.{name}.Plugin\n") });

    private static byte[] Zip(Dictionary<string, byte[]> files)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var (path, content) in files)
            {
                var entry = zip.CreateEntry(path);
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var file = entry.Open();
                file.Write(content);
            }
        return stream.ToArray();
    }
}
