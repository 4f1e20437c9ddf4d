/*
 * Chat tool that returns hover text for the symbol at a 1-based line and column of a C# file. It
 * checks that the file exists, fetches the language service, reads the file, turns line and column
 * into a character offset with ComputeOffset, and asks the service for hover data at that offset.
 * Unlike the diagnostics tool, it does not check the file extension. Errors come back as text.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.Ide.Intellisense;
using EvraNix.Ide.Intellisense.Dto;
using EvraNix.FileSystem;

namespace EvraNix.Ide.Chat.Tools;

public class CSharpSymbolInfoTool : AiToolBase
{
    public CSharpSymbolInfoTool(IToolContext context) : base(context)
    {
    }

    [Description("Returns the fully-qualified type name and XML documentation of the symbol at a given position in a C# file.")]
    public async Task<string> csharp_symbol_info(
        [Description("Path to a .cs file relative to the repository root")] string path,
        [Description("1-based line number")] int line,
        [Description("1-based column number")] int column,
        CancellationToken cancellationToken = default)
    {
        var gitFs = GetGitFileSystem();
        var gitPath = ResolveGitPath(path);

        if (!gitFs.FileExists(gitPath))
        {
            return $"Error: File not found: {path}";
        }

        var langService = Context.GetContext<ICSharpLanguageService>("CSharpLanguageService");
        if (langService == null)
        {
            return "No C# project loaded. Open a repository with a .sln or .csproj file.";
        }

        try
        {
            var content = await gitFs.ReadAllTextAsync(gitPath, cancellationToken);
            // The offset is computed on the same text that is passed to the service, so the two
            // agree on positions.
            var offset = ComputeOffset(content, line, column);
            var absolutePath = ResolvePath(path).FullPath;
            var hover = await langService.GetHoverAsync((AbsolutePath)absolutePath, content, offset);

            if (hover == null)
            {
                return $"No symbol found at line {line}, column {column} in {path}";
            }

            return hover.Markdown;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("No project loaded"))
        {
            return "No C# project loaded. Open a repository with a .sln or .csproj file.";
        }
        catch (Exception ex)
        {
            return $"Error getting symbol info: {ex.Message}";
        }
    }

    internal static int ComputeOffset(string code, int line, int column)
    {
        var currentLine = 1;
        var currentCol = 1;
        for (var i = 0; i < code.Length; i++)
        {
            if (currentLine == line && currentCol == column)
            {
                return i;
            }

            if (code[i] == '\n')
            {
                currentLine++;
                currentCol = 1;
            }
            else
            {
                currentCol++;
            }
        }

        return code.Length;
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(csharp_symbol_info);
}
