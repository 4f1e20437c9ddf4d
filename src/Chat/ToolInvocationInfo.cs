/*
 * A positional record holds one tool call's name, arguments, result or error, optional duration
 * and timestamp.
 */
using MicroPlumberd;
using MicroPlumberd.Services;
using Microsoft.Extensions.AI;
using System.Collections.Immutable;

namespace EvraNix.Ide.Chat;

public record ToolInvocationInfo(string ToolName, ImmutableDictionary<string, string> Arguments, string? Result, string? Error, TimeSpan? Duration, DateTime Timestamp);
