// Stand-in for the symbol extractor program that ExtractorRunner starts (Indexing:LinuxExtractorPath or
// Indexing:WinExtractorPath), used for tests and local runs instead of the real extractor.
// Takes --project --assembly --tfm --config --toolchain and prints ExtractResult JSON read from the built
// assembly without running its code (MetadataLoadContext): its public types with the summaries of its XML
// doc file, and the public types of each package its .deps.json lists, from the package assemblies found
// beside it. A missing assembly gives a message on stderr and exit code 1.
// Build: dotnet build stubs/SymbolExtractor; the apphost bin/Debug/net10.0/SymbolExtractor is the path to set.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using static EvraNix.CSharp.Services.SymbolExtractor;

namespace SymbolExtractorStub;

/// <summary>Entry point of the symbol extractor stand-in.</summary>
public static class Program
{
    private const BindingFlags Declared = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    /// <summary>Prints the ExtractResult JSON of the assembly named by <c>--assembly</c>; returns the exit code.</summary>
    public static int Main(string[] args)
    {
        var assembly = args.SkipWhile(a => a != "--assembly").Skip(1).FirstOrDefault();
        if (assembly is null || !File.Exists(assembly))
        {
            Console.Error.WriteLine($"Assembly not found: {assembly}");
            return 1;
        }

        assembly = Path.GetFullPath(assembly);
        var bin = Path.GetDirectoryName(assembly)!;
        var paths = Directory.GetFiles(RuntimeEnvironment.GetRuntimeDirectory(), "*.dll")
            .Concat(Directory.GetFiles(bin, "*.dll"));
        using var context = new MetadataLoadContext(new PathAssemblyResolver(paths));

        var result = new ExtractResult
        {
            SourceTypes = ReadTypes(context, assembly),
            PackageTypes = ReadPackages(context, assembly, bin),
        };
        Console.Out.Write(JsonSerializer.Serialize(result));
        return 0;
    }

    /// <summary>Groups the types of the packages listed in the assembly's .deps.json by package id and version.</summary>
    private static List<PackageTypes> ReadPackages(MetadataLoadContext context, string assembly, string bin)
    {
        var depsFile = Path.ChangeExtension(assembly, ".deps.json");
        if (!File.Exists(depsFile))
            return [];

        using var deps = JsonDocument.Parse(File.ReadAllText(depsFile));
        var target = deps.RootElement.GetProperty("targets").EnumerateObject().First().Value;
        var packages = new List<PackageTypes>();
        foreach (var library in deps.RootElement.GetProperty("libraries").EnumerateObject())
        {
            if (library.Value.GetProperty("type").GetString() != "package"
                || !target.TryGetProperty(library.Name, out var entry)
                || !entry.TryGetProperty("runtime", out var runtime))
                continue;

            var files = runtime.EnumerateObject()
                .Select(f => Path.Combine(bin, Path.GetFileName(f.Name)))
                .Where(File.Exists)
                .ToList();
            if (files.Count == 0)
                continue;

            var (id, version) = (library.Name.Split('/')[0], library.Name.Split('/')[1]);
            packages.Add(new PackageTypes
            {
                PackageId = id,
                Version = version,
                Types = files.SelectMany(f => ReadTypes(context, f)).ToList(),
            });
        }
        return packages;
    }

    /// <summary>The public types of one assembly with their public members; unreadable ones are reported and skipped.</summary>
    private static List<TypeSymbol> ReadTypes(MetadataLoadContext context, string path)
    {
        Type[] types;
        try
        {
            types = context.LoadFromAssemblyPath(path).GetExportedTypes();
        }
        catch (Exception ex) when (ex is FileLoadException or FileNotFoundException or BadImageFormatException)
        {
            Console.Error.WriteLine($"Skipped {path}: {ex.Message}");
            return [];
        }

        var docs = ReadDocs(Path.ChangeExtension(path, ".xml"));
        var result = new List<TypeSymbol>();
        foreach (var type in types)
        {
            try
            {
                result.Add(ReadType(type, docs));
            }
            catch (FileNotFoundException ex)
            {
                Console.Error.WriteLine($"Skipped {type.FullName}: {ex.Message}");
            }
        }
        return result;
    }

    private static TypeSymbol ReadType(Type type, IReadOnlyDictionary<string, string> docs)
    {
        var typeId = (type.FullName ?? type.Name).Replace('+', '.');
        var members = new List<MemberSymbol>();
        void Add(string name, string kind, string signature, string docId) =>
            members.Add(new MemberSymbol { Name = name, Kind = kind, Signature = signature, Summary = docs.GetValueOrDefault(docId) });

        foreach (var c in type.GetConstructors(Declared))
            Add(type.Name, "constructor", $"{ShortName(type)}({Parameters(c)})", $"M:{typeId}.#ctor{ParameterIds(c)}");
        foreach (var m in type.GetMethods(Declared).Where(m => !m.IsSpecialName))
            Add(m.Name, "method", $"{ShortName(m.ReturnType)} {m.Name}({Parameters(m)})",
                $"M:{typeId}.{m.Name}{(m.IsGenericMethod ? "``" + m.GetGenericArguments().Length : "")}{ParameterIds(m)}");
        foreach (var p in type.GetProperties(Declared))
            Add(p.Name, "property",
                $"{ShortName(p.PropertyType)} {p.Name} {{ {(p.GetMethod?.IsPublic == true ? "get; " : "")}{(p.SetMethod?.IsPublic == true ? "set; " : "")}}}",
                $"P:{typeId}.{p.Name}{ParameterIds(p.GetIndexParameters())}");
        foreach (var f in type.GetFields(Declared).Where(f => !f.IsSpecialName))
            Add(f.Name, "field", $"{ShortName(f.FieldType)} {f.Name}", $"F:{typeId}.{f.Name}");
        foreach (var e in type.GetEvents(Declared))
            Add(e.Name, "event", $"event {ShortName(e.EventHandlerType!)} {e.Name}", $"E:{typeId}.{e.Name}");

        return new TypeSymbol
        {
            FullName = typeId,
            Namespace = type.Namespace ?? string.Empty,
            Kind = KindOf(type),
            Summary = docs.GetValueOrDefault("T:" + typeId),
            Members = members,
        };
    }

    private static string KindOf(Type type) =>
        type.IsInterface ? "interface"
        : type.IsEnum ? "enum"
        : type.IsValueType ? "struct"
        : type.BaseType?.FullName == "System.MulticastDelegate" ? "delegate"
        : type.GetMethod("<Clone>$") != null ? "record"
        : "class";

    private static string Parameters(MethodBase method) =>
        string.Join(", ", method.GetParameters().Select(p => $"{ShortName(p.ParameterType)} {p.Name}"));

    /// <summary>C#-like short name: List&lt;String&gt;, Int32[].</summary>
    private static string ShortName(Type t)
    {
        if (t.HasElementType)
            return ShortName(t.GetElementType()!) + (t.IsArray ? "[]" : t.IsByRef ? "&" : "*");
        var tick = t.Name.IndexOf('`');
        var name = tick < 0 ? t.Name : t.Name[..tick];
        return t.IsGenericType ? $"{name}<{string.Join(", ", t.GetGenericArguments().Select(ShortName))}>" : name;
    }

    private static string ParameterIds(MethodBase method) => ParameterIds(method.GetParameters());

    private static string ParameterIds(ParameterInfo[] parameters) =>
        parameters.Length == 0 ? "" : $"({string.Join(",", parameters.Select(p => DocId(p.ParameterType)))})";

    /// <summary>A parameter type as the XML doc file names it.</summary>
    private static string DocId(Type t) =>
        t.IsGenericParameter ? (t.DeclaringMethod != null ? "``" : "`") + t.GenericParameterPosition
        : t.HasElementType ? DocId(t.GetElementType()!) + (t.IsArray ? "[]" : t.IsByRef ? "@" : "*")
        : t.IsConstructedGenericType
            ? Regex.Replace(t.GetGenericTypeDefinition().FullName!.Replace('+', '.'), @"`\d+", "")
              + "{" + string.Join(",", t.GetGenericArguments().Select(DocId)) + "}"
        : (t.FullName ?? t.Name).Replace('+', '.');

    /// <summary>Member id (e.g. "T:Ns.Type") to summary text, from the XML doc file when present.</summary>
    private static Dictionary<string, string> ReadDocs(string xmlFile)
    {
        if (!File.Exists(xmlFile))
            return [];
        return XDocument.Load(xmlFile).Descendants("member")
            .Where(m => m.Attribute("name") != null && m.Element("summary") != null)
            .GroupBy(m => (string)m.Attribute("name")!)
            .ToDictionary(g => g.Key, g => Text(g.First().Element("summary")!));
    }

    /// <summary>Summary text with see/paramref references written as their names.</summary>
    private static string Text(XElement element) =>
        Regex.Replace(string.Concat(element.Nodes().Select(n => n switch
        {
            XText text => text.Value,
            XElement e when e.Attribute("cref") is { } cref => cref.Value[(cref.Value.IndexOf(':') + 1)..],
            XElement e when (e.Attribute("name") ?? e.Attribute("langword")) is { } name => name.Value,
            XElement e => Text(e),
            _ => "",
        })), @"\s+", " ").Trim();
}
