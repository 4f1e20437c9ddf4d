/*
 * Keyed store of tool dependencies, set as a value or a factory.
 */
namespace EvraNix.Ide.Chat.Tools;

public interface IToolContext
{
    T? GetContext<T>(string key);
    void SetContext<T>(string key, T value);
    void SetContext<T>(string key, Func<T> factory);
}
