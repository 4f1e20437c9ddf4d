/*
 * Wraps one tool function call: it runs the function, times it, logs the outcome and appends a
 * ChatToolUsed event to the chat's stream under the chat id, tagged with the response id given at
 * construction. On success the tool's result is returned unchanged. On failure the exception
 * message is recorded in the event and the exception is rethrown, so the caller still sees the
 * failure.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using MicroPlumberd;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.AI;

namespace EvraNix.Ide.Chat;

/// <summary>
/// Middleware that logs tool invocations and records them as chat events.
/// </summary>
internal sealed class ToolInvocationLogger
{
    private readonly IPlumberInstance _plumber;
    private readonly ILogger _logger;
    private readonly ChatId _chatId;
    private readonly Guid _responseId;

    public ToolInvocationLogger(
        IPlumberInstance plumber,
        ILogger logger,
        ChatId chatId,
        Guid responseId)
    {
        _plumber = plumber;
        _logger = logger;
        _chatId = chatId;
        _responseId = responseId;
    }

    public async ValueTask<object?> InvokeAsync(
        FunctionInvocationContext ctx,
        CancellationToken ct)
    {
        // Extract tool call info
        string toolName = ctx.Function.Name;
        // Argument values are flattened to strings, and null values become empty strings. A call
        // with no arguments yields an empty map rather than null, so the event never carries a
        // null Arguments map.
        var args = ctx.CallContent.Arguments?
            .ToImmutableDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty)
            ?? ImmutableDictionary<string, string>.Empty;

        _logger.LogDebug(
            "Tool invoked: {ToolName} with {ArgCount} args",
            toolName, args.Count);

        // Measure execution time
        var sw = Stopwatch.StartNew();
        try
        {
            // Execute the actual tool function - returns ValueTask<object?>
            object? result = await ctx.Function.InvokeAsync(ctx.Arguments, ct);
            // Stopping the clock here keeps logging and event-append time out of the recorded
            // duration.
            sw.Stop();

            _logger.LogDebug(
                "Tool {ToolName} completed in {Duration}",
                toolName, sw.Elapsed);

            // Log success to the chat stream
            await _plumber.AppendEvent(new ChatToolUsed
            {
                ResponseId = _responseId,
                ToolName = toolName,
                Arguments = args,
                Result = result?.ToString(),
                Duration = sw.Elapsed,
                InvokedAt = DateTime.UtcNow
            }, _chatId);

            return result;
        }
        catch (Exception ex)
        {
            sw.Stop();

            _logger.LogError(ex,
                "Tool {ToolName} failed after {Duration}",
                toolName, sw.Elapsed);

            // Log failure to the chat stream
            await _plumber.AppendEvent(new ChatToolUsed
            {
                ResponseId = _responseId,
                ToolName = toolName,
                Arguments = args,
                Error = ex.Message,
                Duration = sw.Elapsed,
                InvokedAt = DateTime.UtcNow
            }, _chatId);

            // A bare throw keeps the original stack trace after the failure event has been
            // appended.
            throw;
        }
    }
}
