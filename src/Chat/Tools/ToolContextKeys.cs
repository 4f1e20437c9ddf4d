/*
 * Each constant's string value equals its own name.
 */
namespace EvraNix.Ide.Chat.Tools;

/// <summary>
/// Well-known keys for IToolContext. Avoids magic strings across tool implementations.
/// </summary>
public static class ToolContextKeys
{
    /// <summary>
    /// AiToolBase reads this as a string and throws when it is null or empty.
    /// </summary>
    public const string RepositoryRoot = "RepositoryRoot";
    public const string RepositoryId = "RepositoryId";
    public const string ChatId = "ChatId";
    public const string EventAggregatorPool = "EventAggregatorPool";
    public const string CommandBus = "CommandBus";
    /// <summary>
    /// GitStatusTool reads this as IGitOperations and throws when it is absent.
    /// </summary>
    public const string GitOperations = "GitOperations";
    public const string GitRepositoryReadModel = "GitRepositoryReadModel";
    public const string CredentialEncryption = "CredentialEncryption";
    public const string ChatProcessorOptions = "ChatProcessorOptions";
    /// <summary>
    /// AiToolBase reads this as IGitFileSystem and throws when it is absent.
    /// </summary>
    public const string GitFileSystem = "GitFileSystem";
}
