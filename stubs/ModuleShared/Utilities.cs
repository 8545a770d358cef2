// Stand-in for AMP's utility helpers (ModuleShared): downloads, zip extraction, finding and running programs,
// and the extension methods StorePlugin calls.
using System.Diagnostics;
using System.IO.Compression;

namespace ModuleShared;

public static class Utilities
{
    private static readonly HttpClient http = new();

    public static async Task<bool> DownloadFileWithProgressAsync(string url, string destination, RunningTask? task, bool overwrite = false, string? userAgent = null)
    {
        if (!overwrite && File.Exists(destination)) return false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (userAgent != null) request.Headers.UserAgent.ParseAdd(userAgent);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) return false;
            long? total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(destination);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (task != null && total > 0) task.ProgressPercent = (int)(done * 100 / total.Value);
            }
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            return false;
        }
    }

    public static Task ExtractZipArchiveAsync(string archive, string folder, List<string>? extractedFiles = null)
    {
        using var zip = ZipFile.OpenRead(archive);
        zip.ExtractToDirectory(folder, overwriteFiles: true);
        extractedFiles?.AddRange(zip.Entries.Where(e => e.Name != string.Empty).Select(e => e.FullName.Replace('/', Path.DirectorySeparatorChar)));
        return Task.CompletedTask;
    }

    public static string? GetEnvPathContaining(string program) =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, program)).FirstOrDefault(File.Exists);

    public static async Task<int> RunUtilityAsync(string program, string arguments, string workingDirectory, Action<string>? onOutput = null,
        bool elevated = false, Dictionary<string, string>? environment = null, int timeoutMs = -1, bool showWindow = false,
        Action<string>? onError = null, bool throwOnError = false)
    {
        var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false };
        foreach (var (key, value) in environment ?? []) info.Environment[key] = value;
        using var process = Process.Start(info)!;
        using var timeout = new CancellationTokenSource(timeoutMs);
        await process.WaitForExitAsync(timeout.Token);
        if (throwOnError && process.ExitCode != 0) throw new InvalidOperationException($"{program} exited with code {process.ExitCode}");
        return process.ExitCode;
    }
}

public static class Extensions
{
    public static void AddIfNotContains<T>(this ICollection<T> list, T item)
    {
        if (!list.Contains(item)) list.Add(item);
    }

    public static void UnwrapTask(this Task task) => task.GetAwaiter().GetResult();

    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items) action(item);
    }
}
