/*
 * Nested records for signature help: a list of signatures, each with labelled parameters, plus
 * integer indexes marking the active signature and parameter.
 */
namespace EvraNix.Ide.Intellisense.Dto;

public record SignatureHelpDto(SignatureDto[] Signatures, int ActiveSignature, int ActiveParameter);
public record SignatureDto(string Label, string Documentation, ParameterDto[] Parameters);
public record ParameterDto(string Label, string Documentation);
