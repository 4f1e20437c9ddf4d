using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using EvraNix.Ide.Indexing;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace EvraNix.CSharp.Services;

/// <summary>
/// One stored type: a project's own type, or a type of the NuGet package and version it names.
/// </summary>
public sealed record IndexedType(SymbolExtractor.TypeSymbol Type, string? PackageId, string? PackageVersion);

/// <summary>
/// PostgreSQL store of the indexed types of each project, with the hash of the assembly they were read
/// from. The tables are created on first use when missing.
/// </summary>
public class SymbolIndexDb(NpgsqlDataSource dataSource)
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS indexed_project (
            project_path  text PRIMARY KEY,
            assembly_hash text NOT NULL,
            indexed_at    timestamptz NOT NULL DEFAULT now());
        CREATE TABLE IF NOT EXISTS indexed_type (
            project_path    text NOT NULL REFERENCES indexed_project ON DELETE CASCADE,
            package_id      text,
            package_version text,
            full_name       text NOT NULL,
            namespace       text NOT NULL,
            name            text NOT NULL,
            kind            text NOT NULL,
            summary         text,
            members         jsonb NOT NULL);
        CREATE INDEX IF NOT EXISTS indexed_type_project ON indexed_type (project_path);
        CREATE INDEX IF NOT EXISTS indexed_type_full_name ON indexed_type (full_name);
        """;

    private const string Columns = "full_name, namespace, kind, summary, members::text, package_id, package_version";

    private readonly object _schemaGate = new();
    private bool _schemaCreated;

    /// <summary>Namespaces (and their sub-namespaces) whose types are listed first by a partial-name look-up.</summary>
    public string[] PriorityNamespaces { get; init; } = [];

    public async Task<bool> IsProjectUpToDateAsync(string projectPath, string assemblyHash, CancellationToken ct = default)
    {
        EnsureSchema();
        await using var cmd = dataSource.CreateCommand(
            "SELECT EXISTS (SELECT 1 FROM indexed_project WHERE project_path = $1 AND assembly_hash = $2)");
        cmd.Parameters.Add(new NpgsqlParameter { Value = projectPath });
        cmd.Parameters.Add(new NpgsqlParameter { Value = assemblyHash });
        return (bool)(await cmd.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Replaces the project's stored types and hash with the extraction result, in one transaction.
    /// </summary>
    public void UpsertProjectSymbols(string projectPath, string assemblyHash, SymbolExtractor.ExtractResult result)
    {
        EnsureSchema();
        using var conn = dataSource.OpenConnection();
        using var tx = conn.BeginTransaction();

        using (var project = new NpgsqlCommand("""
            INSERT INTO indexed_project (project_path, assembly_hash) VALUES ($1, $2)
            ON CONFLICT (project_path) DO UPDATE SET assembly_hash = EXCLUDED.assembly_hash, indexed_at = now()
            """, conn, tx))
        {
            project.Parameters.Add(new NpgsqlParameter { Value = projectPath });
            project.Parameters.Add(new NpgsqlParameter { Value = assemblyHash });
            project.ExecuteNonQuery();
        }
        using (var delete = new NpgsqlCommand("DELETE FROM indexed_type WHERE project_path = $1", conn, tx))
        {
            delete.Parameters.Add(new NpgsqlParameter { Value = projectPath });
            delete.ExecuteNonQuery();
        }

        using var insert = new NpgsqlCommand("""
            INSERT INTO indexed_type (project_path, package_id, package_version, full_name, namespace, name, kind, summary, members)
            VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9)
            """, conn, tx);
        var rows = result.SourceTypes.Select(t => (Type: t, Id: (string?)null, Version: (string?)null))
            .Concat(result.PackageTypes.SelectMany(p => p.Types.Select(t => (Type: t, Id: (string?)p.PackageId, Version: (string?)p.Version))));
        foreach (var (type, packageId, version) in rows)
        {
            var name = type.Namespace.Length > 0 && type.FullName.StartsWith(type.Namespace + ".")
                ? type.FullName[(type.Namespace.Length + 1)..]
                : type.FullName;
            insert.Parameters.Clear();
            insert.Parameters.Add(new NpgsqlParameter { Value = projectPath });
            insert.Parameters.Add(new NpgsqlParameter { Value = (object?)packageId ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Text });
            insert.Parameters.Add(new NpgsqlParameter { Value = (object?)version ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Text });
            insert.Parameters.Add(new NpgsqlParameter { Value = type.FullName });
            insert.Parameters.Add(new NpgsqlParameter { Value = type.Namespace });
            insert.Parameters.Add(new NpgsqlParameter { Value = name });
            insert.Parameters.Add(new NpgsqlParameter { Value = type.Kind });
            insert.Parameters.Add(new NpgsqlParameter { Value = (object?)type.Summary ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Text });
            insert.Parameters.Add(new NpgsqlParameter
            {
                Value = JsonSerializer.Serialize(type.Members, ExtractResultJsonContext.Default.ListMemberSymbol),
                NpgsqlDbType = NpgsqlDbType.Jsonb
            });
            insert.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>The type with exactly this full name (a project's own type before a package type), or null.</summary>
    public IndexedType? FindByFullName(string fullName)
    {
        EnsureSchema();
        using var cmd = dataSource.CreateCommand(
            $"SELECT {Columns} FROM indexed_type WHERE full_name = $1 ORDER BY package_id NULLS FIRST, project_path LIMIT 1");
        cmd.Parameters.Add(new NpgsqlParameter { Value = fullName });
        return Read(cmd).FirstOrDefault();
    }

    /// <summary>
    /// Types whose name (without namespace) contains <paramref name="partialName"/>, ignoring case, one
    /// per full name: types of <see cref="PriorityNamespaces"/> first, then shorter names, then by full name.
    /// </summary>
    public IReadOnlyList<IndexedType> FindByPartialName(string partialName, int limit)
    {
        EnsureSchema();
        using var cmd = dataSource.CreateCommand($"""
            SELECT {Columns} FROM (
                SELECT DISTINCT ON (full_name) * FROM indexed_type
                WHERE strpos(lower(name), lower($1)) > 0
                ORDER BY full_name, package_id NULLS FIRST, project_path) t
            ORDER BY EXISTS (SELECT 1 FROM unnest($2::text[]) p WHERE namespace = p OR starts_with(namespace, p || '.')) DESC,
                     length(name), full_name
            LIMIT $3
            """);
        cmd.Parameters.Add(new NpgsqlParameter { Value = partialName });
        cmd.Parameters.Add(new NpgsqlParameter { Value = PriorityNamespaces });
        cmd.Parameters.Add(new NpgsqlParameter { Value = limit });
        return Read(cmd);
    }

    private static List<IndexedType> Read(NpgsqlCommand cmd)
    {
        using var reader = cmd.ExecuteReader();
        var types = new List<IndexedType>();
        while (reader.Read())
        {
            var type = new SymbolExtractor.TypeSymbol
            {
                FullName = reader.GetString(0),
                Namespace = reader.GetString(1),
                Kind = reader.GetString(2),
                Summary = reader.IsDBNull(3) ? null : reader.GetString(3),
                Members = JsonSerializer.Deserialize(reader.GetString(4), ExtractResultJsonContext.Default.ListMemberSymbol) ?? [],
            };
            types.Add(new IndexedType(type,
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6)));
        }
        return types;
    }

    private void EnsureSchema()
    {
        lock (_schemaGate)
        {
            if (_schemaCreated)
                return;
            using var cmd = dataSource.CreateCommand(Schema);
            cmd.ExecuteNonQuery();
            _schemaCreated = true;
        }
    }
}

/// <summary>
/// Answers the assistant's help questions from the symbol index and the local NuGet package folder.
/// </summary>
public class SymbolHelpService(SymbolIndexDb db)
{
    /// <summary>At most this many other matches are named after the help of the best partial match.</summary>
    private const int OtherMatches = 20;

    /// <summary>
    /// Help text for the type with this exact full name, else for the best partial match (see
    /// <see cref="SymbolIndexDb.FindByPartialName"/>) followed by the names of the other matches; null when
    /// nothing matches.
    /// </summary>
    public string? GetSymbolHelp(string name)
    {
        if (db.FindByFullName(name) is { } exact)
            return Format(exact);

        var matches = db.FindByPartialName(name, OtherMatches + 1);
        if (matches.Count == 0)
            return null;

        var help = new StringBuilder(Format(matches[0]));
        if (matches.Count > 1)
        {
            help.AppendLine().AppendLine("Other matches:");
            foreach (var other in matches.Skip(1))
                help.AppendLine($"  {other.Type.FullName}");
        }
        return help.ToString();
    }

    /// <summary>
    /// The README of this package version in the local NuGet package folder (NUGET_PACKAGES, else
    /// ~/.nuget/packages): the file the nuspec's readme element names, else a README.md at the top of the
    /// package folder; null when absent.
    /// </summary>
    public string? GetNugetReadme(string packageName, string version)
    {
        var root = Environment.GetEnvironmentVariable("NUGET_PACKAGES") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        var id = packageName.ToLowerInvariant();
        var folder = Path.Combine(root, id, version.ToLowerInvariant());
        if (!Directory.Exists(folder))
            return null;

        var nuspec = Path.Combine(folder, id + ".nuspec");
        var declared = File.Exists(nuspec)
            ? XDocument.Load(nuspec).Descendants().FirstOrDefault(e => e.Name.LocalName == "readme")?.Value
            : null;
        var readme = declared is { Length: > 0 }
            ? Path.Combine(folder, declared.Replace('\\', '/'))
            : Directory.EnumerateFiles(folder, "readme.md", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).FirstOrDefault();
        return readme is not null && File.Exists(readme) ? File.ReadAllText(readme) : null;
    }

    private static string Format(IndexedType indexed)
    {
        var type = indexed.Type;
        var text = new StringBuilder().AppendLine($"{type.Kind} {type.FullName}");
        if (indexed.PackageId is not null)
            text.AppendLine($"Package: {indexed.PackageId} {indexed.PackageVersion}");
        if (type.Summary is not null)
            text.AppendLine(type.Summary);
        if (type.Members.Count > 0)
        {
            text.AppendLine().AppendLine("Members:");
            foreach (var member in type.Members)
                text.AppendLine(member.Summary is null ? $"  {member.Signature}" : $"  {member.Signature} — {member.Summary}");
        }
        return text.ToString();
    }
}

public class NugetRepository;

public class NugetUpdateService;

public class ProjectIndexer;

public class RepositoryDetectedEventArgs(string name, string diskPath) : EventArgs
{
    public string Name { get; } = name;
    public string DiskPath { get; } = diskPath;
}

/// <summary>
/// Finds git working copies on disk and announces each through <see cref="RepositoryDetected"/>.
/// </summary>
public class CSharpIndexingService(ProjectIndexer indexer, SymbolIndexDb db, ILogger? logger)
{
    // Hidden folders (.git among them) and links are not searched, so a link cycle cannot recurse forever.
    private static readonly EnumerationOptions Subfolders = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
    };

    public event EventHandler<RepositoryDetectedEventArgs>? RepositoryDetected;

    /// <summary>
    /// Raises <see cref="RepositoryDetected"/> for every folder holding a .git entry below the given
    /// folders (missing ones are skipped); the search does not go on inside a working copy it found.
    /// </summary>
    public void DiscoverRepositories(IEnumerable<string> folders)
    {
        foreach (var folder in folders.Where(Directory.Exists))
            Discover(folder);
    }

    private void Discover(string folder)
    {
        foreach (var sub in Directory.EnumerateDirectories(folder, "*", Subfolders))
        {
            var git = Path.Combine(sub, ".git");
            if (!Directory.Exists(git) && !File.Exists(git))
            {
                Discover(sub);
                continue;
            }
            logger?.LogInformation("Found git working copy {Path}", sub);
            RepositoryDetected?.Invoke(this, new RepositoryDetectedEventArgs(Path.GetFileName(sub), sub));
        }
    }
}
