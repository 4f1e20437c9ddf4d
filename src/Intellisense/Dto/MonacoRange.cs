/*
 * Immutable record of a start and an end position, each given as a line number and a column.
 */
namespace EvraNix.Ide.Intellisense.Dto;

public record MonacoRange(int StartLineNumber, int StartColumn, int EndLineNumber, int EndColumn);
