/*
 * Indexes one project per command: unless the symbol database already holds this project path with
 * this assembly hash, it runs the extractor, stores the returned symbols and records the outcome
 * in the activity store as NoOp, Indexed or Error. Extraction and storage failures are recorded,
 * then rethrown. The Execute overloads funnel into Handle and return null, and RegisterHandlers
 * wires the handler into dependency injection.
 */
using MicroPlumberd;
using MicroPlumberd.Services;
using Microsoft.Extensions.DependencyInjection;
using EvraNix.CSharp.Services;
using Microsoft.Extensions.Logging;

namespace EvraNix.Ide.Indexing;

[CommandHandler]
public class IndexProjectCommandHandler : IServiceTypeRegister, ICommandHandler<IndexProjectId, IndexProject>, ICommandHandler<IndexProject>, ICommandHandler
{
    private SymbolIndexDb db;
    private IExtractorRunner runner;
    private IndexingActivityStore activity;
    private ILogger<IndexProjectCommandHandler> log;

    public IndexProjectCommandHandler(SymbolIndexDb db, IExtractorRunner runner, IndexingActivityStore activity, ILogger<IndexProjectCommandHandler> log)
    {
        this.db = db;
        this.runner = runner;
        this.activity = activity;
        this.log = log;
    }

    public async Task Handle(IndexProjectId id, IndexProject cmd)
    {
        // No token comes from the caller, so neither the check nor the extraction can be cancelled
        // from here; only the extractor's own timeout stops a long run.
        var ct = CancellationToken.None;

        // Path and hash both matching means the stored symbols came from this same build, so
        // nothing is extracted and both counts are recorded as zero.
        if (await db.IsProjectUpToDateAsync(cmd.ProjectPath, cmd.AssemblyHash, ct))
        {
            log.LogInformation("Project {Project} up-to-date (hash {Hash}) — skipping index.", cmd.ProjectPath, cmd.AssemblyHash);
            activity.Record(new IndexingActivity(DateTimeOffset.UtcNow, cmd.ProjectPath, cmd.Toolchain, IndexingOutcome.NoOp, 0, 0, null));
            return;
        }

        log.LogInformation("Indexing {Project} (toolchain {Toolchain}, hash {Hash})…", cmd.ProjectPath, cmd.Toolchain, cmd.AssemblyHash);

        try
        {
            var result = await runner.ExtractAsync(cmd, ct);
            // Storage runs only after extraction returns, so a failed extraction leaves the
            // project's existing symbols untouched.
            db.UpsertProjectSymbols(cmd.ProjectPath, cmd.AssemblyHash, result);
            log.LogInformation("Indexed {Project}: {Source} source types, {Pkg} package groups.", cmd.ProjectPath, result.SourceTypes.Count, result.PackageTypes.Count);
            activity.Record(new IndexingActivity(DateTimeOffset.UtcNow, cmd.ProjectPath, cmd.Toolchain, IndexingOutcome.Indexed, result.SourceTypes.Count, result.PackageTypes.Count, null));
        }
        catch (Exception ex)
        {
            // The failure message goes to the activity feed, then the exception is rethrown so the
            // caller still sees the fault.
            log.LogError(ex, "Indexing {Project} failed.", cmd.ProjectPath);
            activity.Record(new IndexingActivity(DateTimeOffset.UtcNow, cmd.ProjectPath, cmd.Toolchain, IndexingOutcome.Error, 0, 0, ex.Message));
            throw;
        }
    }

    async Task<object?> ICommandHandler<IndexProjectId, IndexProject>.Execute(IndexProjectId id, IndexProject cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    /// <summary>
    /// Commands of any other type yield null instead of throwing.
    /// </summary>
    public async Task<object?> Execute(string id, object command) =>
        command is IndexProject ip ? await ((ICommandHandler<IndexProject>)this).Execute(id, ip) : null;

    /// <summary>
    /// The singleton branch resolves the interface to the one registered concrete instance, so both
    /// service types share a handler; either way the interface is wrapped by the attribute
    /// validator decorator.
    /// </summary>
    static IServiceCollection IServiceTypeRegister.RegisterHandlers(IServiceCollection services, bool scoped)
    {
        if (scoped)
        {
            services.AddScoped<ICommandHandler<IndexProject>, IndexProjectCommandHandler>();
            services.Decorate<ICommandHandler<IndexProject>, CommandHandlerAttributeValidator<IndexProject>>();
        }
        else
        {
            services.AddSingleton<IndexProjectCommandHandler>();
            services.AddSingleton<ICommandHandler<IndexProject>>(sp => sp.GetRequiredService<IndexProjectCommandHandler>());
            services.Decorate<ICommandHandler<IndexProject>, CommandHandlerAttributeValidator<IndexProject>>();
        }
        return services;
    }

    static IEnumerable<Type> IServiceTypeRegister.CommandTypes => _commandTypes;
    static IEnumerable<Type> IServiceTypeRegister.ReturnTypes => _returnTypes;
    static IEnumerable<Type> IServiceTypeRegister.FaultTypes => _faultTypes;

    private static readonly Type[] _commandTypes = new[] { typeof(IndexProject) };
    private static readonly Type[] _returnTypes = Array.Empty<Type>();
    private static readonly Type[] _faultTypes = Array.Empty<Type>();
}
