/*
 * Holds the optional detail and documentation text of a resolved completion item.
 */
namespace EvraNix.Ide.Intellisense.Dto;

public record CompletionResolveDto(string? Detail, string? Documentation);
