/*
 * Defines the queued chat work item and the per-chat processing state. ChatProcessingState keeps a
 * pending count updated with Interlocked operations, the response currently running with its
 * cancellation source, and a canceled flag. IncrementPending clears the flag. CancelAndReset sets
 * the flag, zeroes the count, cancels the current source, and returns the count and active
 * response it cleared.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;
using System.Text.Json.Serialization;
using MicroPlumberd;
using EvraNix.Build.DotNet;
using EvraNix.FileSystem;
using EvraNix.Observable;

namespace EvraNix.Ide.Chat;

// --- Internal queue types ---

internal sealed record ChatWorkItem(ChatId ChatId, Guid MessageId, string Content, IReadOnlyList<string> AttachedFilePaths);

/// <summary>
/// Manages per-chat processing state including cancellation and pending count.
/// </summary>
internal sealed class ChatProcessingState
{
    private volatile CancellationTokenSource? _currentCts;
    private Guid? _activeResponseId;
    private int _pendingCount;
    private volatile bool _isCanceled;

    public void IncrementPending()
    {
        // Clears any flag left by CancelAndReset, so IsCanceled reads false again once new work is
        // counted.
        _isCanceled = false;
        Interlocked.Increment(ref _pendingCount);
    }

    public void DecrementPending()
    {
        int current, newVal;
        do
        {
            // Compare-and-swap loop clamped at zero: if CancelAndReset already zeroed the count, a
            // later decrement computes max(0, -1) = 0 instead of going negative.
            current = _pendingCount;
            newVal = Math.Max(0, current - 1);
        } while (Interlocked.CompareExchange(ref _pendingCount, newVal, current) != current);
    }

    public bool IsCanceled => _isCanceled;

    public void SetActiveResponse(Guid responseId, CancellationTokenSource cts)
    {
        _activeResponseId = responseId;
        _currentCts = cts;
    }

    public void ClearActiveResponse()
    {
        _activeResponseId = null;
        _currentCts = null;
    }

    public (int pendingCount, Guid? activeResponseId) CancelAndReset()
    {
        _isCanceled = true;
        var count = Interlocked.Exchange(ref _pendingCount, 0);
        var active = _activeResponseId;
        _activeResponseId = null;
        // Exchange hands the source to one caller only, so two overlapping cancels invoke Cancel
        // on it at most once.
        Interlocked.Exchange(ref _currentCts, null)?.Cancel();
        return (count, active);
    }
}
