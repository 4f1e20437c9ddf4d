/*
 * Describes one diagnostic as a start-to-end line and column span, plus a message and an integer
 * severity.
 */
namespace EvraNix.Ide.Intellisense.Dto;

public record DiagnosticDto(
    int StartLineNumber,
    int StartColumn,
    int EndLineNumber,
    int EndColumn,
    string Message,
    int Severity);
