namespace EvraNix.CSharp.Services;

/// <summary>
/// The payload of the symbol extractor program: the project's own types, and the types of each NuGet
/// package it uses, grouped by package id and version.
/// </summary>
public static class SymbolExtractor
{
    public sealed class ExtractResult
    {
        public List<TypeSymbol> SourceTypes { get; init; } = [];
        public List<PackageTypes> PackageTypes { get; init; } = [];
    }

    public sealed class PackageTypes
    {
        public string PackageId { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public List<TypeSymbol> Types { get; init; } = [];
    }

    public sealed class TypeSymbol
    {
        public string FullName { get; init; } = string.Empty;
        public string Namespace { get; init; } = string.Empty;
        /// <summary>class, struct, interface, enum, record or delegate.</summary>
        public string Kind { get; init; } = string.Empty;
        public string? Summary { get; init; }
        public List<MemberSymbol> Members { get; init; } = [];
    }

    public sealed class MemberSymbol
    {
        public string Name { get; init; } = string.Empty;
        /// <summary>method, property, field, event or constructor.</summary>
        public string Kind { get; init; } = string.Empty;
        public string Signature { get; init; } = string.Empty;
        public string? Summary { get; init; }
    }
}
