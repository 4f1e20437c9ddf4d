using Microsoft.Extensions.Configuration;
using EvraNix.FileSystem;

namespace EvraNix.Ide;

/// <summary>
/// Extension methods for configuring IDE services.
/// </summary>
public static class IdeConfigurationExtensions
{
    /// <summary>
    /// Configuration key for repository storage path (semicolon-separated).
    /// </summary>
    public const string RepositoryStoragePathsKey = "RepositoryStoragePaths";

    /// <summary>
    /// Configuration key for credential encryption secret.
    /// </summary>
    public const string CredentialSecretKey = "CredentialSecret";

    /// <summary>
    /// Configuration key for EventStoreDB connection string.
    /// </summary>
    public const string EventStoreKey = "EventStore";

    /// <summary>
    /// Configuration key for PostgreSQL connection string.
    /// </summary>
    public const string PostgreSqlKey = "PostgreSQL";

    /// <summary>
    /// Gets the repository storage paths from configuration.
    /// Paths are semicolon-separated and will be resolved via FileSystemPath.Resolve.
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <returns>Semicolon-separated absolute paths, or null if the configuration key is missing.</returns>
    public static string GetRepositoryStoragePaths(this IConfiguration config)
    {
        var paths = config[RepositoryStoragePathsKey];
        if (paths == null)
            return null;

        // Entries are trimmed and blanks dropped, so " a ; ;b" yields two paths. A present key
        // holding only separators or spaces returns an empty string, not null.
        var resolvedPaths = paths
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(FileSystemPath.Resolve);

        return string.Join(";", resolvedPaths);
    }

    /// <summary>
    /// Gets the credential secret from configuration.
    /// Used for encrypting/decrypting stored credentials (passwords, PATs).
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <returns>The secret string.</returns>
    /// <exception cref="InvalidOperationException">If the configuration key is missing.</exception>
    public static string GetCredentialSecret(this IConfiguration config)
    {
        // There is no fallback: a key derived from an easily known value such as the host name
        // would not protect the stored credentials.
        return config[CredentialSecretKey]
            ?? throw new InvalidOperationException("CredentialSecret is required");
    }

    /// <summary>
    /// Gets the EventStoreDB connection string from configuration.
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <returns>The connection string.</returns>
    /// <exception cref="InvalidOperationException">If the configuration key is missing.</exception>
    public static string GetEventStoreConnection(this IConfiguration config)
    {
        return config[EventStoreKey]
            ?? throw new InvalidOperationException("EventStore connection string is required");
    }

    /// <summary>
    /// Gets whether EventStoreDB is configured (without throwing).
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <returns>True if EventStore connection string is present.</returns>
    public static bool IsEventStoreConfigured(this IConfiguration config)
    {
        // Only a missing key counts as unconfigured. An empty value passes here, and
        // GetEventStoreConnection then returns that empty string.
        return config[EventStoreKey] != null;
    }

    /// <summary>
    /// Gets the PostgreSQL connection string from configuration.
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <returns>The connection string.</returns>
    /// <exception cref="InvalidOperationException">If the configuration key is missing.</exception>
    public static string GetPostgreSqlConnectionString(this IConfiguration config)
    {
        return config[PostgreSqlKey]
            ?? throw new InvalidOperationException("PostgreSQL connection string is required");
    }

    /// <summary>
    /// Gets whether PostgreSQL is configured (without throwing).
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <returns>True if PostgreSQL connection string is present.</returns>
    public static bool IsPostgreSqlConfigured(this IConfiguration config)
    {
        // Unlike the EventStore check, an empty value also counts as not configured, though
        // GetPostgreSqlConnectionString still returns it without throwing.
        return !string.IsNullOrEmpty(config[PostgreSqlKey]);
    }
}
