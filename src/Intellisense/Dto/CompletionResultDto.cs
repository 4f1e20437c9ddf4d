/*
 * Carries one completion item, with Kind as a plain integer code and text fields for insertion and
 * display.
 */
namespace EvraNix.Ide.Intellisense.Dto;

public record CompletionResultDto(string Label, int Kind, string InsertText, string Detail, string Documentation);
