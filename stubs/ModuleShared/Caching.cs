// Stand-in for AMP's caching helpers (ModuleShared): an expiring in-memory cache and a cached, reloadable value.
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace ModuleShared;

public class InMemoryCache<TKey, TValue>(TimeSpan lifetime) where TKey : notnull
{
    private readonly ConcurrentDictionary<TKey, (TValue Value, DateTime Expires)> entries = new();

    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
    {
        if (entries.TryGetValue(key, out var entry) && entry.Expires > DateTime.UtcNow)
        {
            value = entry.Value;
            return true;
        }
        entries.TryRemove(key, out _);
        value = default;
        return false;
    }

    public void Add(TKey key, TValue value) => entries[key] = (value, DateTime.UtcNow + lifetime);
}

public class CachedValue<T>
{
    private readonly Func<Task<T>> loader;
    private readonly TimeSpan lifetime;
    private T? value;
    private DateTime expires = DateTime.MinValue;

    public CachedValue(Func<Task<T>> loader, bool populateNow, TimeSpan lifetime)
    {
        this.loader = loader;
        this.lifetime = lifetime;
        if (populateNow) PopulateAsync().Wait();
    }

    public async Task PopulateAsync()
    {
        value = await loader();
        expires = DateTime.UtcNow + lifetime;
    }

    public T Value
    {
        get
        {
            if (DateTime.UtcNow >= expires) PopulateAsync().Wait();
            return value!;
        }
    }
}
