/*
 * Runs registered AI tool functions and records each call as a ChatToolUsed event on the chat's
 * stream. Two entry points lead to InvokeCore: a call by name with a string chat id, and a call
 * from the model with an already-resolved function. InvokeCore times the function and appends an
 * event whether the call succeeded or failed. It then returns the result or rethrows the
 * exception. Arguments are flattened into strings for the event, while the function itself
 * receives the original values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using MicroPlumberd;
using EvraNix.Ide.Chat.Tools;

namespace EvraNix.Ide.Chat;

public sealed class ToolInvoker : IToolInvoker
{
    private readonly AiToolRegistry _registry;
    private readonly IPlumberInstance _plumber;
    private readonly ILogger<ToolInvoker> _logger;

    public ToolInvoker(AiToolRegistry registry, IPlumberInstance plumber, ILogger<ToolInvoker> logger)
    {
        _registry = registry;
        _plumber = plumber;
        _logger = logger;
    }

    public async Task<object> InvokeAsync(string functionName, IReadOnlyDictionary<string, object> arguments, ToolInvocationContext ctx, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(functionName);
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(ctx);

        // An unknown name throws before anything runs or gets recorded.
        var function = _registry.GetFunction(functionName) ?? throw new ToolNotFoundException(functionName);
        var serializedArgs = SerializeArguments(arguments);
        // Makes a separate copy with nullable values for the function, while serializedArgs keeps
        // the string form for the event.
        var aiArgs = new AIFunctionArguments(arguments.ToDictionary(kv => kv.Key, kv => (object?)kv.Value));

        var chatId = ResolveChatId(ctx.ChatId);
        // When no ResponseId is given, the event records Guid.Empty.
        return await InvokeCore(function, aiArgs, serializedArgs, chatId, ctx.ResponseId ?? Guid.Empty, ctx.Source, ct)
            .ConfigureAwait(false);
    }

    internal async ValueTask<object?> InvokeAsync(FunctionInvocationContext context, ChatId chatId, Guid responseId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        var serializedArgs = SerializeArguments(context.CallContent.Arguments);

        // The recorded arguments come from the model's raw call content, while the function
        // receives context.Arguments.
        return await InvokeCore(context.Function, context.Arguments, serializedArgs, chatId, responseId, source: "llm", ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Core invocation: executes the AIFunction, then records the ChatToolUsed event.
    /// Used by both the LLM (via InvokeAsync(context)) and the adapter (via InvokeAsync(name, args, ctx)).
    /// </summary>
    private async Task<object?> InvokeCore(
        AIFunction function,
        AIFunctionArguments aiArgs,
        ImmutableDictionary<string, string> serializedArgs,
        ChatId chatId,
        Guid responseId,
        string source,
        CancellationToken ct)
    {
        var toolName = function.Name;
        _logger.LogDebug("Tool invoked: {ToolName} with {ArgCount} args", toolName, serializedArgs.Count);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var result = await function.InvokeAsync(aiArgs, ct).ConfigureAwait(false);

            sw.Stop();
            _logger.LogDebug("Tool {ToolName} completed in {Duration}", toolName, sw.Elapsed);

            // The append is inside the try block, so if it throws after a successful call, the
            // catch below also runs and records an error event.
            await _plumber.AppendEvent(new ChatToolUsed
            {
                ResponseId = responseId,
                ToolName = toolName,
                Arguments = serializedArgs,
                Result = result?.ToString(),
                Duration = sw.Elapsed,
                InvokedAt = DateTime.UtcNow,
                Source = source,
            }, chatId).ConfigureAwait(false);

            return result;
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex, "Tool {ToolName} failed after {Duration}", toolName, sw.Elapsed);

            // If this append throws, its exception replaces the tool's original one.
            await _plumber.AppendEvent(new ChatToolUsed
            {
                ResponseId = responseId,
                ToolName = toolName,
                Arguments = serializedArgs,
                Error = ex.Message,
                Duration = sw.Elapsed,
                InvokedAt = DateTime.UtcNow,
                Source = source,
            }, chatId).ConfigureAwait(false);

            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    private static ImmutableDictionary<string, string> SerializeArguments(IEnumerable<KeyValuePair<string, object?>>? arguments)
    {
        // A null argument set gives an empty dictionary, and null values become empty strings.
        return arguments?.ToImmutableDictionary(
            kv => kv.Key,
            kv => kv.Value?.ToString() ?? string.Empty)
            ?? ImmutableDictionary<string, string>.Empty;
    }

    /// <summary>
    /// Resolves string chatId to a structured ChatId.
    /// Parses "ch-{guid}" format or falls back to deterministic GUID from string.
    /// </summary>
    private static ChatId ResolveChatId(string chatId)
    {
        ArgumentException.ThrowIfNullOrEmpty(chatId);

        // Try parsing as ChatId format first
        if (ChatId.TryParse(chatId, null, out var parsed))
            return parsed;

        // Try parsing as raw GUID
        if (Guid.TryParse(chatId, out var guid))
            return new ChatId(guid);

        // Fallback: deterministic GUID from string hash
        return new ChatId(DeterministicGuid(chatId));
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and keeps the first 16 of the 32 bytes. The same string
    /// therefore always maps to the same chat stream.
    /// </summary>
    private static Guid DeterministicGuid(string value)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        Span<byte> guidBytes = stackalloc byte[16];
        hash.AsSpan(0, 16).CopyTo(guidBytes);
        return new Guid(guidBytes);
    }
}
