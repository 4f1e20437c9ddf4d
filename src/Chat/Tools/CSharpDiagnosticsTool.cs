/*
 * Exposes a chat tool that compiles one C# file and turns the language service's diagnostics into
 * a plain-text report. It checks the extension, then that the file exists in the repository file
 * system, then fetches the C# language service from the tool context; each failed check returns an
 * error string instead of throwing. The file text is read through the repository file system,
 * while the language service is given the absolute path. Failures after that point are caught and
 * also returned as text, so the caller always gets a string back.
 */
using System.ComponentModel;
using System.Text;
using Microsoft.Extensions.AI;
using EvraNix.Ide.Intellisense;
using EvraNix.Ide.Intellisense.Dto;
using EvraNix.FileSystem;

namespace EvraNix.Ide.Chat.Tools;

public class CSharpDiagnosticsTool : AiToolBase
{
    public CSharpDiagnosticsTool(IToolContext context) : base(context)
    {
    }

    [Description("Compiles a .cs file and returns errors/warnings with line numbers. Only accepts .cs files.")]
    public async Task<string> csharp_diagnostics(
        [Description("Path to a .cs file relative to the repository root")] string path,
        CancellationToken cancellationToken = default)
    {
        // The extension test ignores case, so "Foo.CS" is accepted as well.
        if (!path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
        {
            return "Error: csharp_diagnostics only works on .cs files";
        }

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
            var absolutePath = ResolvePath(path).FullPath;
            // The text just read is passed along with the path, so the diagnostics describe the
            // stored content.
            var diagnostics = await langService.GetDiagnosticsAsync((AbsolutePath)absolutePath, content);

            if (diagnostics.Length == 0)
            {
                return "No diagnostics. Code compiles cleanly.";
            }

            var sb = new StringBuilder();
            sb.AppendLine($"{diagnostics.Length} diagnostic(s):");
            foreach (var d in diagnostics)
            {
                // The numeric severity is printed as a label: 8 becomes ERROR, 4 becomes WARNING,
                // and any other value becomes INFO.
                var severity = d.Severity switch
                {
                    8 => "ERROR",
                    4 => "WARNING",
                    _ => "INFO"
                };

                sb.AppendLine($"  [{severity}] Line {d.StartLineNumber}, Col {d.StartColumn}: {d.Message}");
            }

            return sb.ToString();
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("No project loaded"))
        {
            // A service that throws with this message gets the same reply as a missing service, so
            // the caller sees one answer for both cases.
            return "No C# project loaded. Open a repository with a .sln or .csproj file.";
        }
        catch (Exception ex)
        {
            return $"Error running diagnostics: {ex.Message}";
        }
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(csharp_diagnostics);
}
