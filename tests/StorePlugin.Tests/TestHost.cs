/*
 * Test setup. Apis starts the local catalogue server once and points the stores at it through
 * environment variables. Themes builds a local git repository once and sends clones of the theme
 * URL to it through git config variables. TestHost makes a temporary instance folder, starts the
 * plug-in in it, and offers helpers that run calls to completion and read files and install
 * records. Parallel tests are turned off because the catalogue file, the environment variables and
 * the server are shared by the whole process.
 */
using System.Diagnostics;
using ModuleShared;
using StorePlugin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StorePlugin.Tests;

// Starts the SpiGet/Hangar stand-in once on loopback and points the stores at it; each new instance gets a fresh catalogue.
internal static class Apis
{
    /// <summary>
    /// One catalogue path per process, under temp, named with a new GUID so separate runs do not
    /// share it.
    /// </summary>
    private static readonly string Catalogue = Path.Combine(Path.GetTempPath(), $"catalogue-{Guid.NewGuid()}.json");

    /// <summary>
    /// Lazy starts the server only once. Port 0 lets the OS choose a free port, which is then read
    /// back from app.Urls.
    /// </summary>
    private static readonly Lazy<string> Url = new(() =>
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "catalogue.json"), Catalogue);
        var app = StoreApiServer.Build(["--urls", "http://127.0.0.1:0", "--catalogue", Catalogue, "--Logging:LogLevel:Default", "Warning"]);
        app.StartAsync().GetAwaiter().GetResult();
        string url = app.Urls.First();
        // The stores read these variables, so Reset forces the server up before any instance is
        // created.
        Environment.SetEnvironmentVariable("SPIGET_API_URL", $"{url}/spiget/v2/");
        Environment.SetEnvironmentVariable("HANGAR_API_URL", $"{url}/hangar/api/v1");
        return url;
    });

    public static void Reset()
    {
        _ = Url.Value;
        // Overwrites the copy so that edits made by an earlier test's Publish are gone.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "catalogue.json"), Catalogue, true);
    }

    // Publishes a newer version by editing the catalogue, as a person would.
    public static void Publish(string from, string to) => File.WriteAllText(Catalogue, File.ReadAllText(Catalogue).Replace(from, to));
}

// A local git repository of the stand-in themes that git clones in place of the GitHub one.
internal static class Themes
{
    private static readonly Lazy<bool> Repo = new(() =>
    {
        string repo = Path.Combine(Path.GetTempPath(), $"themes-{Guid.NewGuid()}");
        string script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/AMPThemes/make-repo.sh"));
        // Waits for the script so the repository exists before git is redirected to it.
        Process.Start("bash", [script, repo])!.WaitForExit();
        // These three variables add one insteadOf rule for git processes started from this
        // process, so a clone of the theme URL reads the local repository.
        Environment.SetEnvironmentVariable("GIT_CONFIG_COUNT", "1");
        Environment.SetEnvironmentVariable("GIT_CONFIG_KEY_0", $"url.{repo}.insteadOf");
        Environment.SetEnvironmentVariable("GIT_CONFIG_VALUE_0", "https://github.com/CaldaNix/AMPThemes.git");
        return true;
    });

    public static void Ready() => _ = Repo.Value;
}

// An instance as the example makes it: PluginMain created through Unity with the stand-in host services.
internal class TestHost
{
    public readonly string Dir;
    public readonly string AppType;
    public readonly StoreHost Host;
    private HostDataStore? data;

    private TestHost(string dir, string appType)
    {
        Dir = dir;
        AppType = appType;
        Host = StoreHost.Start(dir, appType);
    }

    public static TestHost Create(string appType = "MinecraftApp", string? settings = null)
    {
        Apis.Reset();
        // Only the themes app needs the repository, so it is built only the first time that type
        // is created.
        if (appType == "CompositeServerStatus") Themes.Ready();
        string dir = Path.Combine(Path.GetTempPath(), $"instance-{Guid.NewGuid()}");
        Directory.CreateDirectory(dir);
        // Written before the host starts, so the plug-in reads the settings on load.
        if (settings != null) File.WriteAllText(Path.Combine(dir, "StorePlugin.json"), settings);
        return new TestHost(dir, appType);
    }

    // AMP started again on the same instance.
    public TestHost Restart() => new(Dir, AppType);

    public WebMethods Api => (WebMethods)Host.Api;

    /// <summary>
    /// Waits for the call, then for the task it returned, then for every host task still queued, so
    /// follow-up work has finished before the test asserts.
    /// </summary>
    public async Task<RunningTask> Run(Task<RunningTask> call)
    {
        var task = await call;
        await task.WhenEnded();
        await Host.Tasks.WaitAllAsync();
        return task;
    }

    public async Task<RunningTask> Install(string store, string id) => await Run(Api.InstallStoreEntry(store, id));

    /// <summary>
    /// Lists files under the folder and its subfolders as sorted relative paths; a missing folder
    /// counts as empty.
    /// </summary>
    public IEnumerable<string> Files(string folder) =>
        Directory.Exists(Path.Combine(Dir, folder))
            ? Directory.GetFiles(Path.Combine(Dir, folder), "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Path.Combine(Dir, folder), f)).Order()
            : [];

    /// <summary>
    /// Opened once, on first use, on the same database file the plug-in writes its install records
    /// to.
    /// </summary>
    public HostDataStore Data => data ??= new HostDataStore(Path.Combine(Dir, "StorePlugin.db"));

    public InstalledItem? Installed(string store, string id) => Data.Get<InstalledItem>(i => i.StoreName == store && i.EntryId == id).FirstOrDefault();
}
