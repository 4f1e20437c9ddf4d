/*
 * Describes one request to index a project: its paths, target framework, toolchain and
 * configuration, plus the assembly hash that lets the handler skip unchanged builds.
 */
namespace EvraNix.Ide.Indexing;

public record IndexProject
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string ProjectPath { get; init; } = string.Empty;   // indexed project (.csproj)
    public string AssemblyPath { get; init; } = string.Empty;  // its Debug/Release dll
    public string Tfm { get; init; } = string.Empty;
    public string Toolchain { get; init; } = string.Empty;     // "win" | "linux"
    public string Configuration { get; init; } = string.Empty; // "Debug" | "Release"
    public string AssemblyHash { get; init; } = string.Empty;
}
