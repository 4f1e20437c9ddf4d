/*
 * Runs symbol extraction for an IndexProject command, and names the indexing outcomes.
 */
using EvraNix.CSharp.Services;

namespace EvraNix.Ide.Indexing;

public interface IExtractorRunner
{
    Task<SymbolExtractor.ExtractResult> ExtractAsync(
        IndexProject cmd, CancellationToken ct = default);
}

public enum IndexingOutcome { Indexed, NoOp, Error }
