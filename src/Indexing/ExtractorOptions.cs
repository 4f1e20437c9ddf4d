/*
 * Indexing settings: optional per-OS extractor paths, a concurrency cap defaulting to 4, and a
 * 120-second timeout default.
 */
namespace EvraNix.Ide.Indexing;

public class ExtractorOptions
{
    public const string SectionName = "Indexing";
    public string? WinExtractorPath { get; set; }
    public string? LinuxExtractorPath { get; set; }
    public int MaxConcurrency { get; set; } = 4;
    public int TimeoutSeconds { get; set; } = 120;
}
