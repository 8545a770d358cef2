// Stand-in for AMP's host service interfaces (ModuleShared), with the members StorePlugin calls.
using System.Linq.Expressions;

namespace ModuleShared;

public interface IConfigSerializer
{
    T Load<T>() where T : new();
}

public interface IApplicationWrapper
{
    string BaseDirectory { get; }
}

public interface IQuiescable { }

public interface IFeatureManager
{
    void RegisterFeature<T>(T feature);
}

public interface ILogger
{
    void Warning(string message);
}

public interface IRunningTasksManager
{
    RunningTask CreateTask(string name, string description = "");
}

public interface IDataStoreProvider
{
    void RegisterRecordType<T>() where T : new();
    IEnumerable<T> Table<T>() where T : new();
    IEnumerable<T> Get<T>(Expression<Func<T, bool>> predicate) where T : new();
    void Add<T>(T record);
    void Update<T>(T record);
    void Delete<T>(T record);
}
