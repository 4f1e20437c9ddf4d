using Microsoft.Extensions.Logging;
using Npgsql;

namespace EvraNix.CSharp.Services;

// Skeletons: the issue "Project indexing" gives these their behaviour.

public class SymbolIndexDb(NpgsqlDataSource dataSource)
{
    public string[] PriorityNamespaces { get; init; } = [];

    public Task<bool> IsProjectUpToDateAsync(string projectPath, string assemblyHash, CancellationToken ct = default)
        => throw new NotImplementedException();

    public void UpsertProjectSymbols(string projectPath, string assemblyHash, SymbolExtractor.ExtractResult result)
        => throw new NotImplementedException();
}

public class SymbolHelpService(SymbolIndexDb db)
{
    public string? GetSymbolHelp(string name) => throw new NotImplementedException();

    public string? GetNugetReadme(string packageName, string version) => throw new NotImplementedException();
}

public class NugetRepository;

public class NugetUpdateService;

public class ProjectIndexer;

public class RepositoryDetectedEventArgs(string name, string diskPath) : EventArgs
{
    public string Name { get; } = name;
    public string DiskPath { get; } = diskPath;
}

public class CSharpIndexingService(ProjectIndexer indexer, SymbolIndexDb db, ILogger? logger)
{
    public event EventHandler<RepositoryDetectedEventArgs>? RepositoryDetected;
}
