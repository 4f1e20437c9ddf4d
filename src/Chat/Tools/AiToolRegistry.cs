using System.Collections.Immutable;
using Microsoft.Extensions.AI;

namespace EvraNix.Ide.Chat.Tools;

/// <summary>
/// Registry for AI tools. Tools are registered via <see cref="Register{T}"/> and
/// converted to <see cref="AITool"/> instances for the Microsoft.Extensions.AI SDK.
/// </summary>
/// <remarks>
/// Two population paths exist: the factory path (<see cref="Register{T}"/> + <see cref="CreateDefault"/>,
/// where each tool is constructed with the <see cref="IToolContext"/>) and the DI path (<see cref="From"/>
/// over DI-resolved <see cref="IAiTool"/> instances).
/// </remarks>
public class AiToolRegistry
{
    private readonly ImmutableArray<IAiTool> _diTools;
    private readonly ImmutableDictionary<string, AIFunction> _diFunctionsByName;
    private readonly ImmutableArray<AIFunction> _diFunctions;
    private readonly List<Func<IToolContext, IAiTool>> _toolFactories = [];

    /// <summary>
    /// Creates an empty registry. Use <see cref="Register{T}"/> to add context-constructed tools,
    /// or <see cref="From"/> to wrap a DI-resolved tool set.
    /// </summary>
    public AiToolRegistry()
    {
        // The empty arrays make Functions and GetFunction return nothing until tools come from
        // From.
        _diTools = ImmutableArray<IAiTool>.Empty;
        _diFunctions = ImmutableArray<AIFunction>.Empty;
        _diFunctionsByName = ImmutableDictionary<string, AIFunction>.Empty;
    }

    private AiToolRegistry(ImmutableArray<IAiTool> diTools)
    {
        _diTools = diTools;
        // GetFunction runs once per DI tool at construction. These cached functions back Functions
        // and GetFunction, not CreateFunctions.
        _diFunctions = diTools.Select(t => t.GetFunction()).ToImmutableArray();
        // ToImmutableDictionary throws ArgumentException when two DI tools expose the same
        // function name, so From fails on a duplicate name.
        _diFunctionsByName = _diFunctions.ToImmutableDictionary(f => f.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Registers a tool type. The type must have a public constructor taking an
    /// <see cref="IToolContext"/> and implement <see cref="IAiTool"/>.
    /// </summary>
    /// <typeparam name="T">The tool type to register.</typeparam>
    /// <returns>This registry for fluent chaining.</returns>
    public AiToolRegistry Register<T>() where T : IAiTool
    {
        // The constructor is looked up only when the factory runs, so a type without a public
        // (IToolContext) constructor passes Register and fails later in CreateTools.
        _toolFactories.Add(context => (IAiTool)Activator.CreateInstance(typeof(T), context)!);
        return this;
    }

    /// <summary>
    /// Wraps a set of already-constructed (DI-resolved) tools so their
    /// <see cref="IAiTool.GetFunction"/> output is published through the same lookup surface as
    /// the legacy registry. Tools are not copied or re-instantiated.
    /// </summary>
    public static AiToolRegistry From(IEnumerable<IAiTool> tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        // The sequence is enumerated once here, so later changes to the source are not seen.
        return new AiToolRegistry(tools.ToImmutableArray());
    }

    /// <summary>
    /// Creates tool instances — the DI tools plus every factory-registered tool,
    /// constructed with <paramref name="context"/>.
    /// </summary>
    /// <param name="context">Per-conversation context handed to each factory-registered <see cref="IAiTool"/>.</param>
    public IList<IAiTool> CreateTools(IToolContext context)
    {
        var tools = new List<IAiTool>(_diTools.Length + _toolFactories.Count);
        // DI tools come first and are the same instances in every returned list, whatever the
        // context. Factory tools follow in registration order and are built new on each call.
        tools.AddRange(_diTools);
        foreach (var factory in _toolFactories)
        {
            tools.Add(factory(context));
        }

        return tools;
    }

    /// <summary>Converts all tools and returns their <see cref="AIFunction"/> forms bound to <paramref name="context"/>.</summary>
    /// <param name="context">Per-conversation context the tools are bound to.</param>
    public IList<AIFunction> CreateFunctions(IToolContext context)
    {
        return CreateTools(context).Select(t => t.GetFunction()).ToList();
    }

    /// <summary>
    /// Creates tool instances and returns their AIFunction forms.
    /// Used by AIFunctionFactoryCreateOptions during agent initialization.
    /// </summary>
    public IList<AIFunction> GetFunctionMetadata()
    {
        // This builds a new ToolContext and new factory tools on every call.
        return CreateFunctions(new ToolContext());
    }

    /// <summary>
    /// Returns the AIFunction forms of the registry's DI-bound tools for name lookup.
    /// This is a presence surface only: the functions are NOT
    /// context-bound and must not be invoked directly — always go through
    /// <see cref="CreateFunctions"/> to obtain context-bound instances.
    /// </summary>
    public IReadOnlyList<AIFunction> Functions => _diFunctions;

    /// <summary>
    /// Resolves a tool by name, for host dispatch. Ordinal, case-sensitive. DI tools only.
    /// </summary>
    public AIFunction? GetFunction(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A missing name gives null rather than an exception. Factory-registered tools are never
        // found here.
        return _diFunctionsByName.TryGetValue(name, out var function) ? function : null;
    }

    /// <summary>
    /// Creates the default tool set. Uses the factory registration path.
    /// </summary>
    /// <remarks>
    /// New tool wiring should prefer
    /// <c>AiToolRegistry.From(sp.GetServices&lt;IAiTool&gt;())</c> with
    /// <c>services.AddIaiTool&lt;T&gt;()</c> registrations.
    /// </remarks>
    [Obsolete("Use AiToolRegistry.From(sp.GetServices<IAiTool>()) with AddIaiTool<T>() registrations; kept for one release for legacy IDE host wiring (design §2).")]
    public static AiToolRegistry CreateDefault()
    {
        return new AiToolRegistry()
            .Register<FileReadTool>()
            .Register<FileWriteTool>()
            .Register<FileEditTool>()
            .Register<FileListTool>()
            .Register<FileRemoveTool>();
    }
}
