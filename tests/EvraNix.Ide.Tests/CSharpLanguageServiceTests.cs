/*
 * Checks the C# language service and the two chat tools that wrap it on a small repository:
 * Demo.csproj plus a Calc.cs whose Broken method refers to the undefined name Missing. StartAsync
 * starts a host without the API chat processor, writes the files and builds a ToolContext with the
 * keys the C# tools read. The tests cover diagnostics limited to one file, hover results and
 * ranges for a given text, and the reply when no project contains the file.
 */
using EvraNix.FileSystem;
using EvraNix.Ide.Chat.Tools;
using EvraNix.Ide.Intellisense;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Tests;

public class CSharpLanguageServiceTests
{
    private const string Project =
        "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework>" +
        "<ImplicitUsings>enable</ImplicitUsings></PropertyGroup></Project>";

    // Line 7 holds the planted error; List<int> needs the implicit usings.
    private const string Calc = """
        namespace Demo;

        public class Calculator
        {
            /// <summary>Adds two numbers.</summary>
            public int Add(int a, int b) => a + b;
            public int Broken() => Missing;
            public List<int> Twice(int x) => [Add(x, x)];
        }
        """;

    private static async Task<(IdeTestHost Host, string Dir, ToolContext Context)> StartAsync(bool withProject)
    {
        // Each test gets its own host, which it disposes itself.
        var host = await IdeTestHost.StartAsync(configure: (s, c) => s.AddIdeChatServices(c, registerApiChatProcessor: false));
        var id = await host.CreateRepositoryAsync("demo");
        var dir = Path.Combine(host.Root, "demo");
        // Without a project file, Calc.cs belongs to no C# project, which the last test relies on.
        if (withProject)
            File.WriteAllText(Path.Combine(dir, "Demo.csproj"), Project);
        File.WriteAllText(Path.Combine(dir, "Calc.cs"), Calc);

        var context = new ToolContext();
        context.SetContext(ToolContextKeys.RepositoryRoot, dir);
        context.SetContext(ToolContextKeys.RepositoryId, id);
        context.SetContext(ToolContextKeys.GitFileSystem, host.Get<IGitFileSystem>());
        // The language service goes in under a plain string key, not a ToolContextKeys member.
        context.SetContext("CSharpLanguageService", host.Get<ICSharpLanguageService>());
        return (host, dir, context);
    }

    [Fact]
    public async Task Tools_ReportPlantedErrorLineAndDescribeSymbol()
    {
        var (host, dir, context) = await StartAsync(withProject: true);
        await using var _ = host;
        // Errors elsewhere in the project and files under obj stay out of Calc.cs's answer.
        File.WriteAllText(Path.Combine(dir, "Other.cs"), "class Other { int X => Nope; }");
        Directory.CreateDirectory(Path.Combine(dir, "obj"));
        File.WriteAllText(Path.Combine(dir, "obj", "Dup.cs"), "namespace Demo; public class Calculator { public int Add(int a, int b) => 0; }");

        var diagnostics = await new CSharpDiagnosticsTool(context).csharp_diagnostics("Calc.cs");
        Assert.StartsWith("1 diagnostic(s)", diagnostics);
        Assert.Contains("[ERROR] Line 7, Col 28: The name 'Missing' does not exist", diagnostics);

        var info = await new CSharpSymbolInfoTool(context).csharp_symbol_info("Calc.cs", 8, 39);
        Assert.Contains("Demo.Calculator.Add(int a, int b)", info);
        Assert.Contains("Adds two numbers.", info);
    }

    [Fact]
    public async Task Service_UsesGivenCodeAndHoversOnlyOnSymbols()
    {
        var (host, dir, _) = await StartAsync(withProject: true);
        await using var __ = host;
        var service = host.Get<ICSharpLanguageService>();
        var file = (AbsolutePath)Path.Combine(dir, "Calc.cs");
        // The same source with the error removed, passed as text while the file on disk keeps the
        // error.
        var clean = Calc.Replace("=> Missing", "=> 0");

        // No diagnostics, so the service analyzes the given text rather than re-reading Calc.cs.
        Assert.Empty(await service.GetDiagnosticsAsync(file, clean));

        var hover = await service.GetHoverAsync(file, clean, clean.IndexOf("Add(x"));
        Assert.NotNull(hover);
        Assert.Equal(new(8, 39, 8, 42), hover.Range);
        // The offset points at indentation, which is no symbol, so the hover is null.
        Assert.Null(await service.GetHoverAsync(file, clean, clean.IndexOf("    public int Add")));
    }

    [Fact]
    public async Task FileOutsideAnyProject_ToolsAnswerNoProject()
    {
        var (host, _, context) = await StartAsync(withProject: false);
        await using var _ = host;

        Assert.StartsWith("No C# project loaded", await new CSharpDiagnosticsTool(context).csharp_diagnostics("Calc.cs"));
        // Without a .csproj, both tools answer the same way whatever the position.
        Assert.StartsWith("No C# project loaded", await new CSharpSymbolInfoTool(context).csharp_symbol_info("Calc.cs", 6, 20));
    }
}
