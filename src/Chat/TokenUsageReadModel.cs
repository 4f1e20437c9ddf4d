/*
 * Keeps running token totals per repository, plus a per-day breakdown, built from chat events. A
 * ChatSessionStarted event links the chat's stream to a repository, and a ChatResponseCompleted
 * event then adds its input and output tokens to that repository's totals. The link must be
 * recorded before responses arrive, because responses from an unknown chat are ignored. Readers
 * query the two concurrent indexes through GetStats, GetTotalUsage and GetRepositoriesWithUsage.
 * Each repository's entry guards its own counters with a lock.
 */
using System.Collections.Concurrent;
using MicroPlumberd;

namespace EvraNix.Ide.Chat;

/// <summary>
/// Read model tracking token usage per repository and total platform usage.
/// Handles ChatSessionStarted and ChatResponseCompleted events.
/// </summary>
[OutputStream("TokenUsage_v1")]
[EventHandler]
public class TokenUsageReadModel : IEventHandler, ITypeRegister
{
    /// <summary>
    /// Holds one usage entry per repository; it can hold entries that have never received any
    /// usage.
    /// </summary>
    private readonly ConcurrentDictionary<Git.GitRepositoryId, RepositoryUsageData> _indexByRepositoryId = new();
    /// <summary>
    /// Maps each chat stream to its repository, so later response events, which carry no
    /// repository, can be charged to it.
    /// </summary>
    private readonly ConcurrentDictionary<ChatId, Git.GitRepositoryId> _repositoryIdByChatId = new();

    /// <summary>
    /// Raised when token usage changes for a repository.
    /// </summary>
    public event Action<Git.GitRepositoryId>? OnUsageChanged;

    /// <summary>
    /// Gets token usage statistics for a repository.
    /// </summary>
    public RepositoryUsageStats GetStats(Git.GitRepositoryId repositoryId)
    {
        // GetOrAdd creates an empty entry when none exists, so querying an unknown repository also
        // adds it to GetRepositoriesWithUsage.
        var data = _indexByRepositoryId.GetOrAdd(repositoryId, _ => new RepositoryUsageData());
        // Day windows use today's UTC date, while stored days come from the date part of
        // CompletedAt with no time zone conversion.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        // Each figure is read under its own lock, so the totals and requests can come from
        // slightly different moments. Both windows include today: the 7-day window runs from today
        // minus 6 days, and the 30-day window from today minus 29 days. DailyBreakdown holds
        // exactly 30 entries, with zero for days that have no usage.
        return new RepositoryUsageStats
        {
            RepositoryId = repositoryId,
            TotalUsage = data.TotalUsage,
            TodayUsage = data.GetUsageForDate(today),
            Last7DaysUsage = data.GetUsageForPeriod(today.AddDays(-6), today),
            Last30DaysUsage = data.GetUsageForPeriod(today.AddDays(-29), today),
            TotalRequests = data.TotalRequests,
            DailyBreakdown = data.GetDailyBreakdown(today.AddDays(-29), today)
        };
    }

    /// <summary>
    /// Gets total token usage across all repositories (platform-wide).
    /// </summary>
    public TokenUsage GetTotalUsage()
    {
        // Adds up every repository's total, starting from Zero, so with no repositories the result
        // is Zero.
        return _indexByRepositoryId.Values
            .Aggregate(TokenUsage.Zero, (acc, data) => acc + data.TotalUsage);
    }

    /// <summary>
    /// Gets all repositories with usage data.
    /// </summary>
    public IReadOnlyList<Git.GitRepositoryId> GetRepositoriesWithUsage()
    {
        // Returns a snapshot copy of the keys, which does not change as the index grows later.
        return _indexByRepositoryId.Keys.ToList();
    }

    private Task Given(Metadata m, ChatSessionStarted ev)
    {
        var chatId = m.StreamId<ChatId>();
        // A repeated event for the same chat overwrites the mapping with the latest repository.
        _repositoryIdByChatId[chatId] = ev.RepositoryId;
        // TryAdd keeps an existing entry, so several chats on one repository add to the same
        // totals.
        _indexByRepositoryId.TryAdd(ev.RepositoryId, new RepositoryUsageData());
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, ChatResponseCompleted ev)
    {
        var chatId = m.StreamId<ChatId>();

        // A response whose session start was never handled is dropped without any error.
        if (!_repositoryIdByChatId.TryGetValue(chatId, out var repositoryId))
        {
            // Repository not found for this chat session
            return Task.CompletedTask;
        }

        if (!_indexByRepositoryId.TryGetValue(repositoryId, out var data))
            return Task.CompletedTask;

        var date = DateOnly.FromDateTime(ev.CompletedAt);
        data.AddUsage(date, ev.InputTokens, ev.OutputTokens);

        // The event fires on the handling thread after the entry's lock has been released.
        OnUsageChanged?.Invoke(repositoryId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Per-repository usage data with daily breakdown.
    /// </summary>
    private class RepositoryUsageData
    {
        /// <summary>
        /// A single lock guards the dictionary and both totals, so each AddUsage updates all three
        /// together.
        /// </summary>
        private readonly object _lock = new();
        private readonly Dictionary<DateOnly, TokenUsage> _dailyUsage = new();
        private TokenUsage _totalUsage = TokenUsage.Zero;
        private int _totalRequests;

        public TokenUsage TotalUsage
        {
            get { lock (_lock) return _totalUsage; }
        }

        public int TotalRequests
        {
            get { lock (_lock) return _totalRequests; }
        }

        /// <summary>
        /// Example: two calls on the same date with 100 input and 50 output tokens leave that day
        /// at 200/100 and TotalRequests at 2.
        /// </summary>
        public void AddUsage(DateOnly date, int inputTokens, int outputTokens)
        {
            lock (_lock)
            {
                var usage = new TokenUsage(inputTokens, outputTokens);
                _totalUsage = _totalUsage + usage;
                _totalRequests++;

                if (_dailyUsage.TryGetValue(date, out var existing))
                {
                    _dailyUsage[date] = existing + usage;
                }
                else
                {
                    _dailyUsage[date] = usage;
                }
            }
        }

        public TokenUsage GetUsageForDate(DateOnly date)
        {
            lock (_lock)
            {
                return _dailyUsage.TryGetValue(date, out var usage) ? usage : TokenUsage.Zero;
            }
        }

        /// <summary>
        /// Both bounds are inclusive; when from is after to, nothing matches and the result is
        /// Zero.
        /// </summary>
        public TokenUsage GetUsageForPeriod(DateOnly from, DateOnly to)
        {
            lock (_lock)
            {
                return _dailyUsage
                    .Where(kv => kv.Key >= from && kv.Key <= to)
                    .Aggregate(TokenUsage.Zero, (acc, kv) => acc + kv.Value);
            }
        }

        public IReadOnlyList<DailyTokenUsage> GetDailyBreakdown(DateOnly from, DateOnly to)
        {
            lock (_lock)
            {
                var result = new List<DailyTokenUsage>();
                // Steps one day at a time from from to to, inclusive, so when from is after to the
                // list is empty.
                for (var date = from; date <= to; date = date.AddDays(1))
                {
                    var usage = _dailyUsage.TryGetValue(date, out var u) ? u : TokenUsage.Zero;
                    result.Add(new DailyTokenUsage(date, usage));
                }
                return result;
            }
        }
    }

    // --- ITypeRegister ---
    static IEnumerable<Type> ITypeRegister.Types => new[]
    {
        typeof(ChatSessionStarted),
        typeof(ChatResponseCompleted),
    };

    // --- IEventHandler ---
    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);

    /// <summary>
    /// The element types in each case label pick the more specific private overloads, so the calls
    /// below do not recurse into this method. Any other event type throws.
    /// </summary>
    public async Task Given(Metadata m, object ev)
    {
        switch (ev)
        {
            case ChatSessionStarted e: await Given(m, e); break;
            case ChatResponseCompleted e: await Given(m, e); break;
            default: throw new ArgumentException("Unknown event type", ev.GetType().Name);
        }
    }
}
