/*
 * Editor language features for C# source: completions, hover, signature help and diagnostics
 * computed from a file path plus its current text, with offset as a position in that text, and
 * resolution of a completion item by its label.
 */
using EvraNix.FileSystem;
using EvraNix.Ide.Intellisense.Dto;

namespace EvraNix.Ide.Intellisense;

public interface ICSharpLanguageService
{
    Task<CompletionResultDto[]> GetCompletionsAsync(AbsolutePath filePath, string code, int offset, CancellationToken ct = default);
    Task<HoverResultDto?> GetHoverAsync(AbsolutePath filePath, string code, int offset, CancellationToken ct = default);
    Task<SignatureHelpDto?> GetSignatureHelpAsync(AbsolutePath filePath, string code, int offset, CancellationToken ct = default);
    Task<CompletionResolveDto?> ResolveCompletionAsync(string label, CancellationToken ct = default);
    Task<DiagnosticDto[]> GetDiagnosticsAsync(AbsolutePath filePath, string code, CancellationToken ct = default);
}
