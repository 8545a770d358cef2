// Stand-in for the AMP host's services behind the SDK interfaces, as a plain host (the example and the tests) uses them:
// a datastore on sqlite-net, a running-tasks manager, a JSON config file, a console logger, a feature manager and app wrappers.
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ModuleShared;

public class HostDataStore(string path) : IDataStoreProvider
{
    private readonly SQLiteConnection db = new(path);

    public void RegisterRecordType<T>() where T : new()
    {
        lock (db) db.CreateTable<T>();
    }

    public IEnumerable<T> Table<T>() where T : new()
    {
        lock (db) return db.Table<T>().ToList().Select(r => Blobs(r, false)).ToList();
    }

    public IEnumerable<T> Get<T>(Expression<Func<T, bool>> predicate) where T : new()
    {
        lock (db) return db.Table<T>().Where(predicate).ToList().Select(r => Blobs(r, false)).ToList();
    }

    public void Add<T>(T record)
    {
        lock (db) db.Insert(Blobs(record, true));
    }

    public void Update<T>(T record)
    {
        lock (db) db.Update(Blobs(record, true));
    }

    public void Delete<T>(T record)
    {
        lock (db) db.Delete(record);
    }

    // Keeps each [TextBlob] property in its text property as JSON.
    private static T Blobs<T>(T record, bool write)
    {
        foreach (var property in typeof(T).GetProperties())
        {
            if (property.GetCustomAttribute<TextBlobAttribute>() is not { } blob) continue;
            var text = typeof(T).GetProperty(blob.TextProperty)!;
            if (write) text.SetValue(record, JsonConvert.SerializeObject(property.GetValue(record)));
            else if (text.GetValue(record) is string json) property.SetValue(record, JsonConvert.DeserializeObject(json, property.PropertyType));
        }
        return record;
    }
}

public class HostTasksManager : IRunningTasksManager
{
    private readonly List<RunningTask> tasks = [];

    public RunningTask CreateTask(string name, string description = "")
    {
        var task = new RunningTask(name, description);
        lock (tasks) tasks.Add(task);
        return task;
    }

    // Waits until every task created so far, and any created meanwhile, has ended.
    public async Task WaitAllAsync()
    {
        while (true)
        {
            Task[] running;
            lock (tasks) running = tasks.Select(t => t.WhenEnded()).Where(t => !t.IsCompleted).ToArray();
            if (running.Length == 0) return;
            await Task.WhenAll(running);
        }
    }
}

public class JsonConfigSerializer(string path) : IConfigSerializer
{
    public T Load<T>() where T : new() =>
        File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
}

public class ConsoleLogger : ILogger
{
    public void Warning(string message) => Console.Error.WriteLine($"[Warning] {message}");
}

public class HostFeatureManager : IFeatureManager
{
    private readonly Dictionary<Type, object?> features = [];

    public void RegisterFeature<T>(T feature) => features[typeof(T)] = feature;

    public T? GetFeature<T>() => features.TryGetValue(typeof(T), out var feature) ? (T?)feature : default;
}

public class ApplicationWrapper(string baseDirectory) : IApplicationWrapper
{
    public string BaseDirectory { get; } = baseDirectory;
}

public class MinecraftApp(string baseDirectory) : ApplicationWrapper(baseDirectory);

public class CompositeServerStatus(string baseDirectory) : ApplicationWrapper(baseDirectory);
