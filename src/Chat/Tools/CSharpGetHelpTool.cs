/*
 * Chat tool that looks up API help text for a type name through a symbol help service taken from
 * the tool context. The lookup is synchronous, so every result is wrapped in an already completed
 * task.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.CSharp.Services;

namespace EvraNix.Ide.Chat.Tools;

public class CSharpGetHelpTool : AiToolBase
{
    public CSharpGetHelpTool(IToolContext context) : base(context)
    {
    }

    [Description("Returns full API documentation (members, XML docs) for a C# type. Supports exact ('MicroPlumberd.IPlumber') and partial ('Plumber') name matching.")]
    public Task<string> csharp_get_help(
        [Description("Type name — fully qualified (e.g. 'MicroPlumberd.IPlumber') or partial (e.g. 'Plumber')")] string symbolName,
        CancellationToken cancellationToken = default)
    {
        var symbolHelpService = Context.GetContext<SymbolHelpService>("SymbolHelpService");
        if (symbolHelpService == null)
        {
            return Task.FromResult("Symbol index not available. Project may not be loaded yet.");
        }

        // Cancellation is checked once, before the lookup, and outside any try block, so a
        // cancelled call throws to the caller instead of returning text.
        cancellationToken.ThrowIfCancellationRequested();

        var result = symbolHelpService.GetSymbolHelp(symbolName);

        // A null result from the service becomes a not-found message that names the input.
        return Task.FromResult(result ?? $"No type matching '{symbolName}' found in project dependencies or source.");
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(csharp_get_help);
}
