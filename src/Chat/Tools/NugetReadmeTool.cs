/*
 * Chat tool that returns a NuGet package's README text from a SymbolHelpService held in the tool
 * context. The work is synchronous and the result is wrapped in a completed task. A missing
 * service or a missing README yields an explanatory string instead of an exception.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.CSharp.Services;

namespace EvraNix.Ide.Chat.Tools;

public class NugetReadmeTool : AiToolBase
{
    public NugetReadmeTool(IToolContext context) : base(context)
    {
    }

    [Description("Returns the README markdown for a specific NuGet package version from the local package cache.")]
    public Task<string> nuget_readme(
        [Description("NuGet package name (e.g. 'MicroPlumberd')")]
        string packageName,
        [Description("Exact package version (e.g. '1.1.6.8')")]
        string version,
        CancellationToken cancellationToken = default)
    {
        // Looked up by a literal key that is not among ToolContextKeys.
        var symbolHelp = Context.GetContext<SymbolHelpService>("SymbolHelpService");
        if (symbolHelp is null)
            return Task.FromResult("Symbol index not available. Project may not be loaded yet.");

        // Cancellation is checked once, after the service lookup and before the README read.
        cancellationToken.ThrowIfCancellationRequested();

        var readme = symbolHelp.GetNugetReadme(packageName, version);
        if (readme is null)
            return Task.FromResult($"No README found for {packageName} {version}.");

        return Task.FromResult(readme);
    }

    public override AIFunction GetFunction()
    {
        return AIFunctionFactory.Create(nuget_readme);
    }
}
