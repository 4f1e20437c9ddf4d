using System.ComponentModel.DataAnnotations;

namespace EvraNix.Ide.Chat;

/// <summary>
/// Configuration options for the Claude AI API.
/// </summary>
public class ChatProcessorOptions
{
    /// <summary>
    /// Section name these settings are expected under in configuration. Each property initializer
    /// below gives the value used when nothing else is assigned. ApiKey starts as an empty string
    /// rather than null, so code checking for a missing key must test for empty.
    /// </summary>
    public const string ConfigurationSection = "Claude";

    /// <summary>
    /// Anthropic API key (preferably stored in user secrets).
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Claude model to use.
    /// </summary>
    public string Model { get; set; } = "claude-sonnet-4-20250514";

    /// <summary>
    /// API base URL (defaults to Anthropic's endpoint).
    /// </summary>
    public string BaseUrl { get; set; } = "https://api.anthropic.com";

    /// <summary>
    /// Maximum context tokens for file summaries.
    /// </summary>
    public int MaxContextTokens { get; set; } = 100_000;

    /// <summary>
    /// Maximum output tokens.
    /// </summary>
    public int MaxOutputTokens { get; set; } = 8192;

    /// <summary>
    /// System prompt for the AI coding assistant.
    /// </summary>
    public string SystemPrompt { get; set; } =
        "You are a helpful AI assistant embedded in a code editor. " +
        "You have access to the repository's file structure and can help with code-related questions. " +
        "When providing code examples, use proper markdown code blocks with language identifiers.";

    /// <summary>
    /// Git commit author name for AI-generated commits.
    /// </summary>
    public string CommitAuthorName { get; set; } = "Pridaza AI";

    /// <summary>
    /// Git commit author email for AI-generated commits.
    /// </summary>
    public string CommitAuthorEmail { get; set; } = "ai@assistant.example";
}
