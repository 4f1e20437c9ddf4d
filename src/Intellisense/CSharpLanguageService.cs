/*
 * Answers editor requests for diagnostics, hover text, completions and signature help on one C#
 * file. Each request rebuilds a Roslyn compilation through Analyze and queries its semantic model
 * at a character offset. Every analysis method runs its work on the thread pool and turns Roslyn's
 * zero-based line positions into one-based ones. GetCompletionsAsync stores its list in a shared
 * field, and ResolveCompletionAsync later looks up an item there by label, so a resolve only sees
 * the most recent completion request from any file.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using EvraNix.FileSystem;
using EvraNix.Ide.Intellisense.Dto;

namespace EvraNix.Ide.Intellisense;

/// <summary>
/// Roslyn language service. Each call compiles the .cs files of the nearest .csproj above the file
/// (bin and obj left out), the given code standing in for the file's text, as a library with nullable
/// enabled against the running runtime's assemblies. Implicit usings are emulated with the standard
/// global usings of Microsoft.NET.Sdk when the project enables them. Nothing is cached between calls
/// except the reference list and the last completion list.
/// </summary>
public class CSharpLanguageService : ICSharpLanguageService
{
    /// <summary>
    /// Added by Analyze as a separate syntax tree, so these global usings apply to every file of
    /// the compilation.
    /// </summary>
    private const string SdkGlobalUsings =
        "global using global::System; global using global::System.Collections.Generic; global using global::System.IO; " +
        "global using global::System.Linq; global using global::System.Net.Http; global using global::System.Threading; " +
        "global using global::System.Threading.Tasks;";

    /// <summary>
    /// The trusted platform assemblies of the runtime folder only, so the host's own dependencies
    /// (Roslyn, LibGit2Sharp, ...) do not leak into the analysed project.
    /// </summary>
    private static readonly Lazy<MetadataReference[]> References = new(() =>
    {
        // The folder of the core library, which is the shared runtime folder the references are
        // limited to.
        var runtimeDir = Path.GetDirectoryName(typeof(object).Assembly.Location)!;
        // The runtime lists its trusted assemblies as one string separated by the path separator;
        // when the value is absent, the array is empty. Lazy builds the array once per process, on
        // the first Analyze.
        return ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => string.Equals(Path.GetDirectoryName(p), runtimeDir, StringComparison.OrdinalIgnoreCase))
            .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
            .ToArray();
    });

    /// <summary>
    /// Shows types with their namespaces and type keywords, and members with their return type,
    /// containing type and named parameters with defaults and ref/out/params. Built-in types appear
    /// as keywords, such as int rather than Int32.
    /// </summary>
    private static readonly SymbolDisplayFormat DisplayFormat = new(
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
        memberOptions: SymbolDisplayMemberOptions.IncludeType | SymbolDisplayMemberOptions.IncludeParameters
            | SymbolDisplayMemberOptions.IncludeContainingType,
        kindOptions: SymbolDisplayKindOptions.IncludeTypeKeyword,
        parameterOptions: SymbolDisplayParameterOptions.IncludeType | SymbolDisplayParameterOptions.IncludeName
            | SymbolDisplayParameterOptions.IncludeDefaultValue | SymbolDisplayParameterOptions.IncludeParamsRefOut,
        localOptions: SymbolDisplayLocalOptions.IncludeType,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes
            | SymbolDisplayMiscellaneousOptions.EscapeKeywordIdentifiers);

    /// <summary>
    /// Replaced as a whole array by each completion request. Volatile makes a list written on one
    /// pool thread visible to a later resolve on another thread.
    /// </summary>
    private volatile CompletionResultDto[] _lastCompletions = [];

    public Task<DiagnosticDto[]> GetDiagnosticsAsync(AbsolutePath filePath, string code, CancellationToken ct = default) => Task.Run(() =>
    {
        // Diagnostics are taken from the whole project compilation and then limited to the edited
        // tree, so errors in other files are not returned.
        var (compilation, tree, _) = Analyze(filePath, code, ct);
        return compilation.GetDiagnostics(ct)
            .Where(d => d.Location.SourceTree == tree && d.Severity != DiagnosticSeverity.Hidden)
            .Select(d =>
            {
                var span = d.Location.GetLineSpan();
                // Error becomes 8, Warning becomes 4, and Info becomes 2; Hidden has already been
                // filtered out above.
                var severity = d.Severity switch { DiagnosticSeverity.Error => 8, DiagnosticSeverity.Warning => 4, _ => 2 };
                return new DiagnosticDto(span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1,
                    span.EndLinePosition.Line + 1, span.EndLinePosition.Character + 1, d.GetMessage(), severity);
            })
            .ToArray();
    }, ct);

    public Task<HoverResultDto?> GetHoverAsync(AbsolutePath filePath, string code, int offset, CancellationToken ct = default) => Task.Run(() =>
    {
        var (_, tree, model) = Analyze(filePath, code, ct);
        // FindToken returns the nearest token even when the offset lies in whitespace or a
        // comment. The Span check excludes trivia, so it turns such positions into no hover.
        var token = tree.GetRoot(ct).FindToken(offset);
        if (!token.Span.Contains(offset) || token.Parent is not { } node)
            return null;

        var info = model.GetSymbolInfo(node, ct);
        // The bound symbol comes first. If binding failed, for example with an ambiguous overload,
        // the first candidate is used. A declaration's own name binds to nothing, so it falls back
        // to the symbol the parent node declares.
        var symbol = info.Symbol ?? info.CandidateSymbols.FirstOrDefault() ?? model.GetDeclaredSymbol(node, ct);
        if (symbol == null)
            return null;

        // The signature is wrapped in a csharp code fence so the editor shows it highlighted, with
        // the summary, when present, as a paragraph below it.
        var markdown = $"```csharp\n{symbol.ToDisplayString(DisplayFormat)}\n```";
        if (Documentation(symbol) is { Length: > 0 } summary)
            markdown += $"\n\n{summary}";
        var span = tree.GetLineSpan(token.Span, ct);
        return new HoverResultDto(markdown, new MonacoRange(span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1,
            span.EndLinePosition.Line + 1, span.EndLinePosition.Character + 1));
    }, ct);

    public Task<CompletionResultDto[]> GetCompletionsAsync(AbsolutePath filePath, string code, int offset, CancellationToken ct = default) => Task.Run(() =>
    {
        var (_, tree, model) = Analyze(filePath, code, ct);
        // After "expr." (or "expr.Na") only the members of expr are offered.
        var token = tree.GetRoot(ct).FindToken(Math.Max(0, offset - 1));
        // For "list.Co|" the token before the caret is the identifier Co, so one step back reaches
        // the dot.
        if (token.IsKind(SyntaxKind.IdentifierToken))
            token = token.GetPreviousToken();
        // With no dot, everything in scope is offered. After a dot, a type gives its static
        // members, a namespace gives its namespaces and types, and any other expression gives the
        // instance members of its type plus extension methods. An expression of unknown type gives
        // nothing.
        var symbols = !token.IsKind(SyntaxKind.DotToken) || token.Parent is not MemberAccessExpressionSyntax access
            ? model.LookupSymbols(offset)
            : model.GetSymbolInfo(access.Expression, ct).Symbol switch
            {
                ITypeSymbol type => model.LookupStaticMembers(offset, type),
                INamespaceSymbol ns => model.LookupNamespacesAndTypes(offset, ns),
                _ => model.GetTypeInfo(access.Expression, ct).Type is { } exprType
                    ? model.LookupSymbols(offset, exprType, includeReducedExtensionMethods: true)
                    : []
            };

        // Overloads are merged into one item per name, taking the detail and documentation of the
        // first symbol. Symbols with special names, such as constructors and operators, are
        // dropped.
        var completions = symbols
            .Where(s => s.CanBeReferencedByName)
            .GroupBy(s => s.Name)
            .Select(g => new CompletionResultDto(g.Key, CompletionKind(g.First()), g.Key,
                g.First().ToDisplayString(DisplayFormat), Documentation(g.First())))
            .ToArray();
        _lastCompletions = completions;
        return completions;
    }, ct);

    public Task<CompletionResolveDto?> ResolveCompletionAsync(string label, CancellationToken ct = default)
    {
        // Returns null when the label is not in the latest list, for example when a newer
        // completion request has already replaced it.
        var item = _lastCompletions.FirstOrDefault(c => c.Label == label);
        return Task.FromResult(item == null ? null : new CompletionResolveDto(item.Detail, item.Documentation));
    }

    public Task<SignatureHelpDto?> GetSignatureHelpAsync(AbsolutePath filePath, string code, int offset, CancellationToken ct = default) => Task.Run(() =>
    {
        var (_, tree, model) = Analyze(filePath, code, ct);
        // Finds the innermost argument list whose opening parenthesis is before the caret and
        // whose closing parenthesis is after it, or missing while the call is still being typed.
        var arguments = tree.GetRoot(ct).FindToken(Math.Max(0, offset - 1)).Parent?
            .AncestorsAndSelf().OfType<ArgumentListSyntax>()
            .FirstOrDefault(a => a.OpenParenToken.Span.End <= offset && (a.CloseParenToken.IsMissing || offset <= a.CloseParenToken.SpanStart));

        // A call offers every overload in its member group, and "new T(...)" offers T's instance
        // constructors. Any other owner of the argument list gives no help.
        IMethodSymbol[] methods = arguments?.Parent switch
        {
            InvocationExpressionSyntax invocation => model.GetMemberGroup(invocation.Expression, ct).OfType<IMethodSymbol>().ToArray(),
            BaseObjectCreationExpressionSyntax creation => (model.GetTypeInfo(creation, ct).Type as INamedTypeSymbol)?.InstanceConstructors.ToArray() ?? [],
            _ => []
        };
        if (methods.Length == 0)
            return null;

        // The argument list is known to exist here, because a missing one leaves the method list
        // empty and returns above.
        var chosen = model.GetSymbolInfo(arguments!.Parent!, ct).Symbol?.OriginalDefinition;
        // Selects the overload the compiler bound. If none is bound or it is not in the list,
        // FindIndex gives -1 and Max turns it into the first signature.
        var activeSignature = Math.Max(0, Array.FindIndex(methods, m => SymbolEqualityComparer.Default.Equals(m.OriginalDefinition, chosen)));
        // Counts the commas before the caret: in "M(a, b|" one comma precedes it, so parameter 1
        // is active.
        var activeParameter = arguments.Arguments.GetSeparators().Count(s => s.SpanStart < offset);
        var signatures = methods.Select(m => new SignatureDto(m.ToDisplayString(DisplayFormat), Documentation(m),
                m.Parameters.Select(p => new ParameterDto(p.ToDisplayString(DisplayFormat), Documentation(m, p.Name))).ToArray()))
            .ToArray();
        return new SignatureHelpDto(signatures, activeSignature, activeParameter);
    }, ct);

    /// <summary>
    /// Builds the compilation of the file's project with <paramref name="code"/> as the file's text.
    /// Throws InvalidOperationException ("No project loaded ...") when no .csproj lies above the file.
    /// </summary>
    private static (CSharpCompilation Compilation, SyntaxTree Tree, SemanticModel Model) Analyze(AbsolutePath filePath, string code, CancellationToken ct)
    {
        // Climbs from the file's folder until a folder contains a .csproj. When a folder holds
        // several, the first in ordinal order is chosen.
        var file = (string)filePath;
        var dir = Path.GetDirectoryName(file);
        string? csproj = null;
        while (dir != null && (csproj = Directory.EnumerateFiles(dir, "*.csproj").Order().FirstOrDefault()) == null)
            dir = Path.GetDirectoryName(dir);
        if (csproj == null || dir == null)
            throw new InvalidOperationException($"No project loaded for {file}: no .csproj found above it.");

        // The edited text is parsed under the file's own path, so its diagnostics and positions
        // refer to that file.
        var tree = CSharpSyntaxTree.ParseText(code, path: file, cancellationToken: ct);
        // Gathers every .cs file below the project folder, except those with a bin or obj folder
        // in their path and the file being edited, whose saved copy on disk would otherwise be
        // compiled next to the edited text.
        var trees = Directory.EnumerateFiles(dir, "*.cs", SearchOption.AllDirectories)
            .Where(p => !Path.GetRelativePath(dir, p).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Any(s => s is "bin" or "obj"))
            .Where(p => !string.Equals(Path.GetFullPath(p), file, StringComparison.OrdinalIgnoreCase))
            .Select(p => CSharpSyntaxTree.ParseText(File.ReadAllText(p), path: p, cancellationToken: ct))
            .Append(tree)
            .ToList();
        // Accepts enable or true in any case, with whitespace around it, as the ImplicitUsings
        // value.
        if (Regex.IsMatch(File.ReadAllText(csproj), @"<ImplicitUsings>\s*(enable|true)\s*</ImplicitUsings>", RegexOptions.IgnoreCase))
            trees.Add(CSharpSyntaxTree.ParseText(SdkGlobalUsings, cancellationToken: ct));

        // The compilation is named after the project file, for example "App" for App.csproj.
        var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(csproj), trees, References.Value,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));
        return (compilation, tree, compilation.GetSemanticModel(tree));
    }

    /// <summary>
    /// The symbol's XML summary, or with <paramref name="parameter"/> that parameter's description;
    /// empty when there is none.
    /// </summary>
    private static string Documentation(ISymbol symbol, string? parameter = null)
    {
        // Symbols without XML docs yield an empty or blank string here and return early.
        var xml = symbol.GetDocumentationCommentXml();
        if (string.IsNullOrWhiteSpace(xml))
            return string.Empty;
        try
        {
            var element = parameter == null
                ? XElement.Parse(xml).Element("summary")
                : XElement.Parse(xml).Elements("param").FirstOrDefault(p => (string?)p.Attribute("name") == parameter);
            // Collapses the XML's line breaks and indentation, so "Gets the\n    value." becomes
            // "Gets the value.".
            return element == null ? string.Empty : Regex.Replace(element.Value, @"\s+", " ").Trim();
        }
        catch (System.Xml.XmlException)
        {
            // A malformed doc comment gives empty text instead of failing the whole request.
            return string.Empty;
        }
    }

    /// <summary>
    /// Monaco's CompletionItemKind numbers: Method 0, Function 1 (delegates), Field 3, Variable 4, Class 5,
    /// Struct 6, Interface 7, Module 8 (namespaces), Property 9, Event 10, Constant 14, Enum 15,
    /// EnumMember 16, Text 18 (anything else), TypeParameter 24.
    /// </summary>
    private static int CompletionKind(ISymbol symbol) => symbol switch
    {
        IMethodSymbol => 0,
        IFieldSymbol { ContainingType.TypeKind: TypeKind.Enum } => 16,
        IFieldSymbol { IsConst: true } => 14,
        IFieldSymbol => 3,
        ILocalSymbol or IParameterSymbol or IRangeVariableSymbol => 4,
        IPropertySymbol => 9,
        IEventSymbol => 10,
        INamespaceSymbol => 8,
        ITypeParameterSymbol => 24,
        INamedTypeSymbol { TypeKind: TypeKind.Interface } => 7,
        INamedTypeSymbol { TypeKind: TypeKind.Struct } => 6,
        INamedTypeSymbol { TypeKind: TypeKind.Enum } => 15,
        INamedTypeSymbol { TypeKind: TypeKind.Delegate } => 1,
        INamedTypeSymbol => 5,
        _ => 18
    };
}
