namespace EvraNix.Ide.Chat;

/// <summary>
/// Token usage for a single request.
/// </summary>
public record TokenUsage(int InputTokens, int OutputTokens)
{
    /// <summary>
    /// Example: 2,000 input and 1,000 output tokens give 3,000 total and an estimated 0.006 + 0.015
    /// = 0.021 USD.
    /// </summary>
    public int TotalTokens => InputTokens + OutputTokens;

    /// <summary>
    /// Estimated cost (Claude Sonnet pricing: $3/1M input, $15/1M output).
    /// </summary>
    public decimal EstimatedCostUsd => (InputTokens / 1_000_000m * 3m) + (OutputTokens / 1_000_000m * 15m);

    public static TokenUsage operator +(TokenUsage a, TokenUsage b) =>
        new(a.InputTokens + b.InputTokens, a.OutputTokens + b.OutputTokens);

    public static TokenUsage Zero => new(0, 0);
}

/// <summary>
/// Daily aggregated token usage.
/// </summary>
public record DailyTokenUsage(DateOnly Date, TokenUsage Usage);
