using EvraNix.Ide.Git;

namespace EvraNix.Ide.Chat;

/// <summary>
/// Aggregated token usage statistics for a repository.
/// </summary>
public record RepositoryUsageStats
{
    /// <summary>Gets the repository identifier.</summary>
    public required GitRepositoryId RepositoryId { get; init; }

    /// <summary>Gets the total token usage across all tracked time.</summary>
    public required TokenUsage TotalUsage { get; init; }

    /// <summary>Gets the token usage for today (UTC).</summary>
    public required TokenUsage TodayUsage { get; init; }

    /// <summary>Gets the token usage for the last 7 days (UTC).</summary>
    public required TokenUsage Last7DaysUsage { get; init; }

    /// <summary>Gets the token usage for the last 30 days (UTC).</summary>
    public required TokenUsage Last30DaysUsage { get; init; }

    /// <summary>Gets the total number of distinct requests tracked.</summary>
    public required int TotalRequests { get; init; }

    /// <summary>Gets daily token usage breakdown ordered by most recent first.</summary>
    public required IReadOnlyList<DailyTokenUsage> DailyBreakdown { get; init; }
}
