/*
 * Carries the branch or tag to check out; its empty default fails Required validation.
 */
using System.ComponentModel.DataAnnotations;

namespace EvraNix.Ide.Repositories;

public record CheckoutRepository
{
    public Guid Id { get; init; } = Guid.NewGuid();

    [Required(ErrorMessage = "Branch or tag is required")]
    public string BranchOrTag { get; init; } = string.Empty;
}
