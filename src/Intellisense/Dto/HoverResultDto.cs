/*
 * Pairs Markdown hover text with the MonacoRange span it applies to.
 */
namespace EvraNix.Ide.Intellisense.Dto;

public record HoverResultDto(string Markdown, MonacoRange Range);
