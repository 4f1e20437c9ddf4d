/*
 * Carries the new name; its empty default fails Required validation, so callers must set it.
 */
using System.ComponentModel.DataAnnotations;

namespace EvraNix.Ide.Repositories;

public record RenameRepository
{
    public Guid Id { get; init; } = Guid.NewGuid();

    [Required(ErrorMessage = "New name is required")]
    public string NewName { get; init; } = string.Empty;
}
