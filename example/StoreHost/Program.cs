// Does AMP's part for StorePlugin: makes an instance folder, creates the plug-in through a Unity container with the
// stand-in host services, calls one of its API methods by name and prints the result as JSON.
// Usage: StoreHost <instance folder> <app type> <method> [Name=Value ...]
using System.Reflection;
using ModuleShared;
using ModuleShared.Web;
using Newtonsoft.Json;
using StorePlugin;
using Unity;

// Exit codes: 2 for bad usage, 1 when setup or the call throws, 0 otherwise.
if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: StoreHost <instance folder> <app type> <method> [Name=Value ...]");
    return 2;
}
try
{
    var host = StoreHost.Start(args[0], args[1]);
    // With exactly three arguments args[3..] is empty, so only parameters with defaults can be
    // bound.
    var result = await host.CallAsync(args[2], args[3..]);
    Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
    if (result is RunningTask task)
        Console.WriteLine($"Task '{task.Name}' ended: {task.State} {task.Reason}");
    return 0;
}
catch (Exception e)
{
    // GetBaseException strips the TargetInvocationException that reflection wraps around an
    // exception from the invoked method.
    Console.Error.WriteLine($"Error: {e.GetBaseException().Message}");
    return 1;
}

public class StoreHost(PluginMain plugin, WebMethodsBase api, HostTasksManager tasks, HostFeatureManager features)
{
    public PluginMain Plugin { get; } = plugin;
    public WebMethodsBase Api { get; } = api;
    public HostTasksManager Tasks { get; } = tasks;
    public HostFeatureManager Features { get; } = features;

    public static StoreHost Start(string instanceFolder, string appType)
    {
        string dir = Path.GetFullPath(instanceFolder);
        Directory.CreateDirectory(Path.Combine(dir, "WebRoot", "Themes"));
        // AmpThemesStore builds its WebRoot paths from the current directory, so the folder is
        // switched before the plug-in is created.
        Directory.SetCurrentDirectory(dir);

        var tasks = new HostTasksManager();
        var features = new HostFeatureManager();
        var container = new UnityContainer();
        // Any other app type gets the plain ApplicationWrapper.
        container.RegisterInstance<IApplicationWrapper>(appType switch
        {
            "MinecraftApp" => new MinecraftApp(dir),
            "CompositeServerStatus" => new CompositeServerStatus(dir),
            _ => new ApplicationWrapper(dir)
        });
        container.RegisterInstance<IConfigSerializer>(new JsonConfigSerializer(Path.Combine(dir, "StorePlugin.json")));
        container.RegisterInstance<IDataStoreProvider>(new HostDataStore(Path.Combine(dir, "StorePlugin.db")));
        container.RegisterInstance<IRunningTasksManager>(tasks);
        container.RegisterInstance<IFeatureManager>(features);
        container.RegisterInstance<ILogger>(new ConsoleLogger());

        var plugin = container.Resolve<PluginMain>();
        plugin.Init(out var api);
        return new StoreHost(plugin, api, tasks, features);
    }

    // Calls a [JSONMethod] of the API, or a [ScheduleableTask] of the plug-in, binding Name=Value parameters by name;
    // waits for a returned task and for every task the plug-in started.
    public async Task<object?> CallAsync(string method, params string[] parameters)
    {
        object target = Api;
        // The first method with the name wins: overloads are not told apart, and an API method
        // hides a task of the same name.
        var info = Api.GetType().GetMethods().FirstOrDefault(m => m.Name == method && m.GetCustomAttribute<JSONMethodAttribute>() != null);
        if (info == null)
        {
            target = Plugin;
            info = Plugin.GetType().GetMethods().FirstOrDefault(m => m.Name == method && m.GetCustomAttribute<ScheduleableTaskAttribute>() != null)
                ?? throw new ArgumentException($"No API method named {method}");
        }
        // Splits at the first '=' only, so "Url=a=b" binds "a=b"; a bare "Name" binds ""; a
        // repeated name makes ToDictionary throw.
        var values = parameters.Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
        // Convert.ChangeType handles IConvertible types: "Count=5" becomes int 5, while "" for an
        // int throws FormatException.
        var arguments = info.GetParameters().Select(p => values.TryGetValue(p.Name!, out var value)
            ? Convert.ChangeType(value, p.ParameterType)
            : p.HasDefaultValue ? p.DefaultValue : throw new ArgumentException($"Missing parameter {p.Name}")).ToArray();

        object? result = info.Invoke(target, arguments);
        if (result is Task call)
        {
            await call;
            // A plain Task's runtime type may still carry a Result: the internal VoidTaskResult, which is no value.
            result = call.GetType().GetProperty("Result") is { PropertyType.IsVisible: true } value ? value.GetValue(call) : null;
        }
        if (result is RunningTask task)
            await task.WhenEnded();
        // Waits for every task the plug-in created, so a task that never ends keeps the host
        // running.
        await Tasks.WaitAllAsync();
        return result;
    }
}
