/*
 * Record pairing a fresh Guid Id with a Name that must be supplied.
 */
using System.ComponentModel.DataAnnotations;

namespace EvraNix.Ide.Chat;

public record RenameChatSession
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// By default this rule rejects null, empty and whitespace-only names.
    /// </summary>
    [Required(ErrorMessage = "Name is required")]
    public string Name { get; init; } = string.Empty;
}
