/*
 * Contract for invoking a named tool function asynchronously with an argument dictionary, a
 * per-invocation context and cancellation.
 */
using Microsoft.Extensions.AI;

namespace EvraNix.Ide.Chat;

public interface IToolInvoker
{
    Task<object?> InvokeAsync(
        string functionName,
        IReadOnlyDictionary<string, object> arguments,
        ToolInvocationContext ctx,
        CancellationToken ct = default);
}
