/*
 * Carries a Git auth type and an optional credentials string, plus its own Id.
 */
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Repositories;

public record UpdateRepositoryCredentials
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public GitAuthType AuthType { get; init; }

    public string? EncryptedCredentials { get; init; }
}
