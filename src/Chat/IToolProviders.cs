using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Chat;

/// <summary>
/// Context passed to tool providers on each invocation, carrying the identity
/// of the calling agent and its chat session.
/// </summary>
public record ToolInvocationContext(
    string ChatId,
    Guid? ResponseId = null,
    string Source = "llm");

/// <summary>
/// Thrown when no tool function is registered under the requested name.
/// </summary>
public sealed class ToolNotFoundException : Exception
{
    /// <summary>
    /// Keeps the requested name as FunctionName so handlers can read it without parsing the
    /// message.
    /// </summary>
    public ToolNotFoundException(string functionName)
        : base($"No tool function registered with name '{functionName}'.")
    {
        FunctionName = functionName;
    }

    public string FunctionName { get; }
}
