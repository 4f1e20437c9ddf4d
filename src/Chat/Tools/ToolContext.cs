using System.Collections.Concurrent;

namespace EvraNix.Ide.Chat.Tools;

/// <summary>
/// Key-value store shared by tools. A value can be given directly or as a factory that runs on
/// first read.
/// </summary>
public class ToolContext : IToolContext
{
    private readonly ConcurrentDictionary<string, object> _values = new();
    private readonly ConcurrentDictionary<string, Func<object>> _factories = new();

    public T? GetContext<T>(string key)
    {
        if (_values.TryGetValue(key, out var value))
        {
            return (T)value;
        }

        // The factory stays registered, so a thread that reads the key while another runs it
        // still finds it; GetOrAdd hands every reader the one value that was stored.
        if (_factories.TryGetValue(key, out var factory))
        {
            return (T)_values.GetOrAdd(key, _ => factory());
        }

        return default;
    }

    public void SetContext<T>(string key, T value)
    {
        _values[key] = value!;
        // A direct value replaces any pending factory for the same key.
        _factories.TryRemove(key, out _);
    }

    public void SetContext<T>(string key, Func<T> factory)
    {
        _factories[key] = () => factory()!;
        // A new factory drops any earlier value, so the next read rebuilds it.
        _values.TryRemove(key, out _);
    }
}
